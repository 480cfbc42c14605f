using System;
using System.Diagnostics;
using System.IO;

namespace utilities
{
    /// <summary>
    /// Generates batch scripts and runs them, returning the exit code of the script.
    /// </summary>
    public class BatchBroker
    {
        /// <summary>
        /// Generate a script from a template.
        /// </summary>
        /// <param name="out_path">Generated script path.</param>
        /// <param name="templ">Batch template.</param> 
        /// <param name="args">Any list of arguments to be supported by template string's format.</param>

        public static void gen_script(String out_path, String templ, params Object[] args)
        {
            // StreamWriter replaces any existing file at out_path and writes UTF-8 without a byte
            // order mark.
            using (StreamWriter writer = new StreamWriter(out_path))
            {
                // Literal braces in templ must be doubled, because String.Format turns
                // {{ramdiskoptions}} into {ramdiskoptions}. In the bcdedit template, args[0] is
                // the store path and args[1] the volume number, so 3 yields
                // \Device\HarddiskVolume3.
                writer.Write(String.Format(templ, args));
            }
        }

        /// <summary>
        /// Run a script.
        /// </summary>
        /// <param name="script_path">Path of the batch to run.</param> 
        /// <returns>Exit code of the script.</returns>
        public static int run_script(String script_path)
        {
            int ret = 0;
            try
            {
                var p = Process.Start(new ProcessStartInfo(script_path)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                });
                // Blocks with no timeout until the script exits.
                p.WaitForExit();
                ret = p.ExitCode;
            }
            catch (Exception ex)
            {
                // -1 means the script could not be started or awaited. A script that itself exits
                // with -1 returns the same value.
                ret = -1;
                Console.WriteLine(ex);
            }
            return ret;
        }

        /// <summary>
        /// From a 32-bit process on 64-bit Windows, System32 is redirected to SysWOW64. SysNative
        /// reaches the native System32, so the native bcdedit runs.
        /// </summary>
        public static string system32dir = System.IO.Path.Combine(System.Environment.ExpandEnvironmentVariables("%windir%"), "SysNative");

        /*
         * Add a program <Custom WinPE> to Windows boot menu, using the boot image in \Sources\Boot.wim.
         * Using {ramdiskoptions} and {default} in the template mainly because of an option at earlier designing times.
         */
        public static string template_cust_wpe_bcd = @"echo off" + Environment.NewLine
                                                  + Path.Combine(system32dir, "bcdedit") + @" -store {0} -create {{ramdiskoptions}} -d ""SOS WinPE""" + Environment.NewLine
                                                  + Path.Combine(system32dir, "bcdedit") + @" -store {0} -set {{ramdiskoptions}} ramdisksdidevice partition=\Device\HarddiskVolume{1}" + Environment.NewLine
                                                  + Path.Combine(system32dir, "bcdedit") + @" -store {0} -set {{ramdiskoptions}} ramdisksdipath \Boot\boot.sdi" + "\r\n"
                                                  + Path.Combine(system32dir, "bcdedit") + @" -store {0} -set {{default}} device ramdisk=[\Device\HarddiskVolume{1}]\sources\boot.wim,{{ramdiskoptions}}" + Environment.NewLine
                                                  + Path.Combine(system32dir, "bcdedit") + @" -store {0} -set {{default}} osdevice ramdisk=[\Device\HarddiskVolume{1}]\sources\boot.wim,{{ramdiskoptions}}" + Environment.NewLine;
    }
}
