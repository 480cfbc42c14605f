/*
 * Runs a single telemetry session per executable. Main counts the running copies of this exe and
 * exits if another is already running. Otherwise it takes the name and version from the entry
 * assembly, or from the first two arguments, with an optional send limit as the third.
 * ProcessTelemetry starts telemetry only when the Windows service named by
 * MainOSContents.WinServiceAppName is missing or Disabled. A background thread then watches the
 * send count against the limit while the main thread blocks in WaitToStop. The two threads share
 * the static telemetryservice and sendtimes fields.
 */
using DorviNor;
using Excal.Telemetry;
using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using utilities;

namespace TelemetryUtility
{
    class Program
    {
        

        private static TelemetryService telemetryservice = null;
        /// <summary>
        /// Zero, the default and the result of a failed TryParse, means no limit: the watcher
        /// thread then exits on its first check.
        /// </summary>
        private static int sendtimes = 0;//发送次数
        private static string _name = "TelemetryUtilityTest";
        private static string _version = "3.0";


        static void Main(string[] args)
        {
            int times = getLauchedTimes();

            // The count includes this process, so 1 means it is alone and 2 or more means another
            // copy from the same exe path is running.
            if (2 > times)
            {
                AssemblyName assemblyName = Assembly.GetEntryAssembly().GetName();
                _name = assemblyName.Name;
                _version = assemblyName.Version.ToString();

                Console.WriteLine("TelemetryUtility start");
                Utils.Log.Info("TelemetryUtility start");
                if (args.Length > 0)
                {
                    try
                    {
                        // With one or two arguments the assembly name and version stay in use and
                        // sendtimes stays 0. Arguments beyond the third are ignored.
                        if (args.Length >= 3)
                        {
                            _name = args[0];
                            _version = args[1];
                            int.TryParse(args[2], out sendtimes);
                        }
                        else
                        {
                            Utils.Log.Info(string.Format("TelemetryUtility args Pars Error, Use default values"));
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Log.Error(string.Format("TelemetryUtility args Pars Error:{0}", ex.Message));
                    }


                }

                ProcessTelemetry();
            }
            else
            {
                Console.WriteLine("TelemetryUtility second exit");
                Thread.Sleep(3000);
                // The 3-second sleep runs before the exit, which uses the fixed code -123002 for
                // this second-instance case.
                System.Environment.Exit(-123002);
            }




        }

        public static void ProcessTelemetry()
        {
            ServiceController m_service = null;
            bool needToRun = false;

            if (ServiceHelper.GetService(MainOSContents.WinServiceAppName, out m_service))
            {
                ManagementObject service = new ManagementObject(string.Format("Win32_Service.Name='{0}'", MainOSContents.WinServiceAppName));

                // Only the exact StartMode string "Disabled" enables the run here. Any other mode,
                // such as Auto or Manual, leads to the skip branch.
                if ("Disabled".Equals(service.GetPropertyValue("StartMode")))
                {
                    needToRun = true;
                    Utils.Log.Info(string.Format("{0} is Disable start Telemetry", MainOSContents.WinServiceAppName));
                }
                else
                {
                    Utils.Log.Info(string.Format("{0} is not Disable start Telemetry", MainOSContents.WinServiceAppName));
                }


            }
            else
            {
                needToRun = true;
                Utils.Log.Info(string.Format("{0} is Uninstalled, start Telemetry", MainOSContents.WinServiceAppName));
            }

            if (needToRun)
            {
                Utils.Log.Info(string.Format("{0} is enable ", MainOSContents.WinServiceAppName));

                telemetryservice = TelemetryService.GetInstance();
                bool telemetryEnabled = !Utils.ShouldDisableTelemetryPosting();
                // Init is called even when posting is disabled. Events are sent only if Init
                // succeeds and telemetryEnabled is true; otherwise the method just logs and
                // returns.
                if (telemetryservice.Init(@"telemetry\events.xml", _name, _version, telemetryEnabled) && telemetryEnabled)
                {
                    Utils.Log.Info(string.Format("TelemetryUtility Init Success"));
                    telemetryservice.CommonEvent();

                    telemetryservice.telemetry.StartTimer();

                    // The thread starts after telemetryservice is assigned and before WaitToStop
                    // blocks. IsBackground keeps it from holding the process open once Main
                    // returns.
                    Thread send = new Thread(new ThreadStart(TelemetrySendTimes));
                    send.IsBackground = true;
                    send.Start();

                    Utils.Log.Info("TelemetryUtility wait to stop");
                    Console.WriteLine("TelemetryUtility wait to stop");
                    telemetryservice.WaitToStop(true);
                }
                else
                {
                    Utils.Log.Info(string.Format("TelemetryUtility Init failed, telemetry enabled: {0}", telemetryEnabled));
                }
            }
            else
            {
                Utils.Log.Info(string.Format("Skip TelemetryUtility", MainOSContents.WinServiceAppName));
            }

        }

        public static void TelemetrySendTimes()
        {

            while (true)
            {
                if (sendtimes > 0)
                {
                    try
                    {
                        // The limit is exceeded only when the count is strictly greater. For
                        // example, with sendtimes 3, Stop is called when getSendTimes returns 4,
                        // checked every 100 ms.
                        if (telemetryservice.telemetry.getSendTimes() > sendtimes)
                        {
                            telemetryservice.Stop();

                            Utils.Log.Info(string.Format("DUPlugin Telemetry Try max time"));
                            return;
                        }
                    }
                    catch (NullReferenceException)
                    {
                        // WaitToStop has disposed the telemetry: the run is over.
                        return;
                    }
                }
                else
                {
                    break;
                }
                
                Thread.Sleep(100);
            }

        }

        /// <summary>
        /// 获取本启动的次数
        /// </summary>
        private static int getLauchedTimes()
        {
            // Processes are first matched by name, then narrowed to those with the same executable
            // path. A process whose MainModule cannot be read throws and is skipped, so it is not
            // counted.
            Process[] p = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            string exePath = Application.ExecutablePath;
            int count = 0;
            foreach (Process process in p)
            {
                try
                {

                    if (InnerUtils.isStringEqualIgoreCase(exePath, process.MainModule.FileName))
                    {
                        count++;
                    }

                }
                catch (Exception)
                {
                }
            }

            Utils.Log.Debug(string.Format("{0} Lauched times:{1}, Exe:{2}", System.Diagnostics.Process.GetCurrentProcess().ProcessName, count, exePath));
            return count;
        }
    }
}
