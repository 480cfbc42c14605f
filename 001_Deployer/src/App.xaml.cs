/*
 * Makes sure the deployer runs elevated. If the process is not an administrator, it starts a
 * second copy of itself with the same arguments through the "runas" verb, waits for it, and exits
 * with that copy's exit code. If it is an administrator, it may attach a debugger and then
 * continues normal WPF startup. The constructor sets the resource culture from the thread culture
 * and records a right-to-left flow direction that the main window applies.
 */
using System;
using System.Linq;
using System.Windows;
using utilities;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Text;

namespace Deployer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Localized strings follow the thread culture, so resource lookups and the flow
            // direction below agree.
            Resx.Resources.Culture = Thread.CurrentThread.CurrentCulture;
            Utils.Log.Debug(Thread.CurrentThread.CurrentCulture.ToString());
            // Direction keeps its default value (LeftToRight) unless the culture is right-to-left.
            if (Resx.Resources.Culture.TextInfo.IsRightToLeft)
                Direction = FlowDirection.RightToLeft;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // These joined arguments are only written to the log; the relaunch builds its own
            // quoted copy.
            StringBuilder sb = new StringBuilder(" ");
            if (e.Args != null)
            {
                foreach (string s in e.Args)
                {
                    sb.Append(" " + s);
                }
            }

            bool isAdmin = utilities.Utils.IsAdministrator();
            MBLog.Logger.Info("OnStartup() isAdmin:" + isAdmin + ", Param:" + sb);

            try
            {
                if (!isAdmin)
                {
                    // ElevatePrivilege ends with Environment.Exit, so this unelevated process
                    // never reaches base.OnStartup and opens no window.
                    ElevatePrivilege(e);
                     
                }
                else
                {
                    // The debugger is attached before base.OnStartup so that window creation can
                    // already be debugged.
                    ExcalDebugSwitcher.AttachToDebugger(utilities.UpdaterUtils.ShouldDeployerAttachToDebugger());
                   
                    base.OnStartup(e);
                }
            }
            catch (Exception ex)
            {
                // Startup exceptions are logged and not rethrown.
                MBLog.Logger.Error("Deployer App run error: " + ex);
            }
        }

        private static void ElevatePrivilege(StartupEventArgs e)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = Assembly.GetExecutingAssembly().CodeBase;

            StringBuilder sb = new StringBuilder(" ");
            foreach (string s in e.Args)
            {
                string arg;
                            
                // Arguments containing spaces are wrapped in quotes so each stays one argument,
                // e.g. C:\My Dir becomes "C:\My Dir".
                if (s.Contains(" "))
                {
                    arg = "\"" + s + "\"";
                }
                else
                {
                    arg = s;
                }
            
                sb.Append(" " + arg);
            }

            startInfo.Arguments = sb.ToString();
            // The "runas" verb together with UseShellExecute makes the shell show the elevation
            // prompt.
            startInfo.Verb = "runas";

            Process proc = null;

            // Stays 17 only if Process.Start returns null without throwing.
            int exitCode = 17;
            try
            {
                proc = Process.Start(startInfo);
                if (proc != null)
                {
                    proc.WaitForExit();
                    exitCode = proc.ExitCode;
                }

            }
            catch (System.ComponentModel.Win32Exception win32Ex)
            {
                MBLog.Logger.Warn(" Win32Exception:" + win32Ex);
                // This is the path taken when, for example, the user declines the elevation
                // prompt.
                exitCode = 1;
            }
            catch (Exception ex)
            {               
                MBLog.Logger.Fatal(" Fail to elevate privileg! Exception=" + ex);
                exitCode = 21;
            }

            MBLog.Logger.Info("ElevatePrivilege() exit: " + exitCode);

            // The unelevated process exits with the elevated copy's code, so its caller sees that
            // result.
            Environment.Exit(exitCode);
        }

        internal static FlowDirection Direction;

    }
}
