/*
 * Controls Windows services through ServiceController and WMI. It stops and starts a service with
 * blocking waits, finds a service by display name and changes its start mode. It also removes the
 * agent service by running its cached installer package, or, failing that, by uninstalling the
 * matching Win32_Product. Every method is static. RestartService runs a stop and then a start, and
 * IsServiceRunning builds on GetService.
 */
using DorviNor;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace utilities
{
    public class ServiceHelper
    {
        /// <summary>
        /// These values are passed to the WMI ChangeStartMode method in ChangeStartType.
        /// </summary>
        public const String StartTypeManual = "Manual";
        public const String StartTypeAuto = "Automatic";
        public const String StartTypeDisabled = "Disabled";

        /// <summary>
        /// Stop Service
        /// </summary>
        /// <param name="serviceName">service to stop</param>
        public static bool StopServcie(string serviceName)
        {
            // Nothing is queried yet. An unknown service throws when Status is first read, and the
            // catch below turns that into false.
            var sc = new ServiceController(serviceName);
            try
            {
                // Only a Running service is stopped. A paused or pending service is left as it is,
                // and the method still returns true.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    // No timeout is given, so this blocks until the service reports Stopped.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                }
                Utils.Log.Debug("Servcie[" + serviceName + "] Stop Succeed: ");
                return true;
            }
            catch (Exception e)
            {
                Utils.Log.Error("Servcie[" + serviceName + "] Stop failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Start service
        /// </summary>
        /// <param name="serviceName">service to start</param>
        public static bool StartService(string serviceName)
        {
            var sc = new ServiceController(serviceName);
            try
            {
                // Only a Stopped service is started. Any other state returns true without action.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running);
                }
                Utils.Log.Debug("Servcie[" + serviceName + "] Start Succeed: ");
                return true;
            }
            catch (Exception e)
            {
                Utils.Log.Error("Servcie[" + serviceName + "] Stop failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Get service instance by name
        /// </summary>
        /// <param name="serviceName">service name to find</param>
        /// <param name="service">Service instance cached in the service controller</param>
        /// <returns>service found or not</returns>
        public static bool GetService(string serviceName, out ServiceController service)
        {
            bool ret = false;
            service = null;
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                for (int i = 0; i < services.Length; i++)
                {
                    // Matches DisplayName, not the service name, ignoring case. The loop has no
                    // break, so with duplicate display names the last match is returned.
                    if (string.Compare(services[i].DisplayName.ToString(), serviceName, true) == 0)
                    {
                        service = services[i];
                        ret = true;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("Servcie[" + serviceName + "] Serach failed: " + e.Message);
            }

            return ret;
        }

        /// <summary>
        /// check if service is running
        /// </summary>
        /// <param name="serviceName">service name to check</param>
        /// <returns>Running or not</returns>
        public static bool IsServiceRunning(string serviceName)
        {
            bool ret = false;
            try
            {
                ServiceController service;
                if (GetService(serviceName, out service))
                {
                    if (service != null)
                    {
                        if (service.Status == ServiceControllerStatus.Running)
                        {
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("Servcie[" + serviceName + "] check running status exception: " + e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Restart the service
        /// </summary>
        /// <param name="serviceName">service to restart</param>
        /// <returns>restart or not</returns>
        public static bool RestartService(string serviceName)
        {
            // The stop result is ignored. The return value reflects only the start.
            StopServcie(serviceName);
            return StartService(serviceName);
        }

        /// <summary>
        /// Uninstall the agent service
        /// </summary>
        public static Process UninstallAgentFunc()
        {
            Utils.Log.Debug("UninstallServiceFunc() enter ");
            bool ret;
            Process p = null;
            var uninstallerPath = string.Empty;
            // Looks up where the agent's installer package is cached, reading the 32-bit registry
            // view.
            ret = Utils.GetAppPackegeCachePath(DorviNor.MainOSContents.WinServiceAppName, out uninstallerPath, Microsoft.Win32.RegistryView.Registry32);
            if (ret)
            {
                if (File.Exists(uninstallerPath))
                {
                    Utils.Log.Debug("Uinstall Agent service: " + uninstallerPath);
                    // The log file name ends in a 14-digit local timestamp, so each run writes a
                    // new file.
                    string uninstallLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", "log", "plugin") + "\\ServiceUninstall" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";

                    // A path containing whitespace is quoted so that the installer reads it as one
                    // argument.
                    if(Utils.IsWhiteSpaceIncluded(uninstallLogFile))
                    {
                        uninstallLogFile = "\"" + uninstallLogFile + "\"";
                    }

                    // Started without waiting. The caller gets the Process and decides whether to
                    // wait for the uninstall to finish.
                    p = Process.Start(new ProcessStartInfo()
                    {
                        FileName = uninstallerPath,
                        Arguments = "/uninstall /quiet /Log " + uninstallLogFile
                    });
                }
                else
                {
                    // The recorded package file is gone, so its registry key is removed and the
                    // WMI route below is used instead.
                    Utils.DelAppRegistryKey(DorviNor.MainOSContents.WinServiceAppName, Microsoft.Win32.RegistryView.Registry32);
                    ret = false;
                }

            }

            if (!ret)
            {
                try
                {
                    // Only the first returned product with a non-null Name is uninstalled. On this
                    // route the method still returns null, because no Process is created here.
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_Product where Name = '" + DorviNor.MainOSContents.WinServiceAppName + "'");
                    ManagementObjectCollection collection = mos.Get();
                    if (collection != null)
                    {
                        foreach (ManagementObject obj in collection)
                        {
                            if (obj != null && obj.GetPropertyValue("Name") != null)
                            {
                                Utils.Log.Debug("Unisntall service from product.");
                                obj.InvokeMethod("Uninstall", null);
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Error("UninstallAgentFunc() excetpion: " + e);
                }
            }

            return p;
        }

        public static bool ChangeStartType(string servicenName, String startType)
        {
            bool ret = false;
            using (var wmiService = new ManagementObject(String.Format("Win32_Service.Name=\"{0}\"", servicenName)))
            {
                // ChangeStartMode returns 0 on success, and any other code gives false. A WMI
                // failure, such as an unknown service name, throws out of this method.
                if(string.Equals(wmiService.InvokeMethod("ChangeStartMode", new[] { startType }).ToString(), "0", StringComparison.CurrentCultureIgnoreCase))
                {
                    ret = true;
                }
            }
            return ret;
        }
    }
}
