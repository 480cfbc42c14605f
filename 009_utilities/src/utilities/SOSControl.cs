/*
 * Turns a support feature on or off and tracks how often that happens. ConfigSOSStatus mounts a
 * partition, writes or deletes a marker file there, then unmounts it. The other methods keep two
 * counters as string values under one agent key in HKLM: an enable count and a disable count.
 * UpdateSosEnableTimes picks between them. A nonzero disable count is cleared and the enable count
 * is left alone; otherwise the enable count goes up by one. GetSosEnableMaxTimes compares the
 * enable count with a maximum, and ResetSosEnableTimes sets both counters back to zero.
 */
using System;
using System.IO;
using System.Management;
using System.Xml.Serialization;
using DorviNor;
using utilities;
using Torritix.Excalibur.NativeWrapper;
using System.Xml.XPath;
using Microsoft.Win32;
using Microsoft.Dism;

namespace utilities
{
    public class SOSControl
    {
        /// <summary>
        /// Serializes ConfigSOSStatus calls, so two threads never mount, edit and unmount the
        /// partition at the same time.
        /// </summary>
        private static object _mutex = new object();
        /// <summary>
        /// The marker file sits in the logs folder of the mounted partition, and the feature counts
        /// as disabled when it is there. Its content is the sosDisabled text.
        /// </summary>
        public const string sosOffFile = "SAOS_Off.txt";
        public const string sosDirPath = "logs";
        public const string sosDisabled = "Disabled";
        /// <summary>
        /// Passing true removes the marker file and false writes it. Exceptions are logged and not
        /// rethrown. The finally block tries to unmount even when mounting failed.
        /// </summary>
        public static void ConfigSOSStatus(Boolean status)
        {
            lock (_mutex)
            {
                string mountFolder = Path.Combine(MainOSContents.ExcaliburDataFolder, "dellsupporttest");
                try
                {
                    // mount CUSTOM partiton to supporttest before update 
                    if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, mountFolder, null))
                    {
                        string folderPath = Path.Combine(mountFolder, sosDirPath);
                        string path = Path.Combine(folderPath, sosOffFile);
                        MBLog.Logger.Info("SOSStatus Config update: " + status + ", file: " + path, new object[0]);

                        // ensure logs dir exist
                        if (!Directory.Exists(folderPath))
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                        // if logs folder exist, first del off file
                        if (Directory.Exists(folderPath) && File.Exists(path))
                        {
                            // The old file is deleted first, so status true leaves no file, and
                            // status false always starts from an empty file before the single line
                            // is written.
                            File.Delete(path);
                        }

                        if (status == false)
                        {
                            using (FileStream fs = File.Open(path, FileMode.OpenOrCreate))
                            {
                                using (StreamWriter sw = new StreamWriter(fs))
                                    sw.WriteLine(sosDisabled);
                            }
                        }
                        Utils.Log.Info("SOSStatus Config update done");
                    }
                    else
                    {
                        Utils.Log.Warning("SOSStatus partiton mount failed ");
                    }
                }
                catch (Exception e)
                {
                    MBLog.Logger.Fatal("ConfigSOSStatus exception occurred : " + e, new object[0]);
                }
                finally
                {
                    PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, mountFolder);

                }
            }

        }

        /// <summary>
        /// Returns true only when the stored enable count parses and is at least SosMaxCount. For
        /// example, count 5 with a maximum of 5 gives true. An unopened key, a missing value or
        /// text that does not parse gives false.
        /// </summary>
        public static Boolean GetSosEnableMaxTimes()
        {
            int count = 0;
            Boolean ret = false;
            RegistryKey AgentKey = null;
            try
            {
                AgentKey = Registry.LocalMachine.OpenSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry, true);
            }
            catch (Exception)
            {
                Utils.Log.Info("Sosenable registrykey open error");
                return ret;
            }
            if (AgentKey == null)
            {
                Utils.Log.Info("Sosenable registrykey is null");
                return ret;
            }
            // The value names are checked before GetValue, because GetValue returns null for a
            // missing value and calling ToString on that would throw.
            string[] valuenames = AgentKey.GetValueNames();
            Boolean flagEnableSosCount = false;
            for (int i = 0; i < valuenames.Length; i++)
            {
                if (valuenames[i].Equals(RegistryContents.EnableSosCount))
                {
                    flagEnableSosCount = true;
                    break;
                }
            }
            if (flagEnableSosCount)
            {
                if (int.TryParse(AgentKey.GetValue(RegistryContents.EnableSosCount).ToString(), out count))
                {
                    if (count >= RegistryContents.SosMaxCount)
                    {
                        Utils.Log.Info("Sosenable count:" + count + " max is " + RegistryContents.SosMaxCount);
                        ret = true;
                    }
                    Utils.Log.Info("Sosenable count:" + count);
                }
                else
                {
                    Utils.Log.Info("Sosenable count value error Parse");
                }
            }
            else
            {
                Utils.Log.Info("Sosenable  no name and value");
            }
            return ret;
        }

        /// <summary>
        /// A pending disable count of zero or less means the enable count goes up. A positive
        /// disable count is consumed by resetting it to 0, and the enable count is left as it was.
        /// </summary>
        public static void UpdateSosEnableTimes()
        {
            // judge whether disable by code
            int sosDisableValue = GetSosDisableTimes();
            if (sosDisableValue > 0)
            {
                Utils.Log.Info("SOSStatus disable by code, do not add enable times");
                CountSosDisableTimes(0);
            }
            else
            {
                Utils.Log.Info("SOSStatus add enable times");
                CountSosEnableTimes();
            }
        }

        /// <summary>
        /// Writes value as a string into the disable counter and creates the agent key first when
        /// it cannot be opened. Returns true only when the write succeeds. Errors are logged
        /// instead of thrown.
        /// </summary>
        public static Boolean CountSosDisableTimes(int value)
        {
            Boolean ret = false;
            RegistryKey AgentKey = null;
            try
            {
                AgentKey = Registry.LocalMachine.OpenSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry, true);
            }
            catch (Exception)
            {
                Utils.Log.Info("Agent registrykey open error");
            }
            if (AgentKey == null)
            {
                try
                {
                    AgentKey = Registry.LocalMachine.CreateSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry); //ensure the inital Agentkey exist 
                    AgentKey.SetValue(RegistryContents.DisableSosCount, value.ToString());

                    ret = true;
                    Utils.Log.Info("Agent registrykey create " + RegistryContents.DisableSosCount + ",value:" + value);
                }
                catch (Exception)
                {
                    Utils.Log.Info("Agent registrykey create error");
                }
            }
            else
            {
                try
                {
                    AgentKey.SetValue(RegistryContents.DisableSosCount, value.ToString());
                    Utils.Log.Info("Agent registrykey set " + RegistryContents.DisableSosCount + ",value:" + value);
                    ret = true;
                }
                catch (Exception e)
                {
                    Utils.Log.Info("Agent registrykey set " + RegistryContents.DisableSosCount + " exception:" + e.Message);
                }
            }
            return ret;
        }

        /// <summary>
        /// Clears the disable counter first and then sets the enable counter to "0". If any
        /// registry step throws, the error is logged and the method returns without the success
        /// log.
        /// </summary>
        public static void ResetSosEnableTimes()
        {
            CountSosDisableTimes(0);
            int count = 0;
            RegistryKey AgentKey = null;
            try
            {
                AgentKey = Registry.LocalMachine.OpenSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry, true);
                if (AgentKey == null)
                {
                    AgentKey = Registry.LocalMachine.CreateSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry); //ensure the inital Agentkey exist 
                }
                AgentKey.SetValue(RegistryContents.EnableSosCount, count.ToString());
            }
            catch (Exception)
            {
                Utils.Log.Info("Sosenable registrykey create error");
                return;
            }
            Utils.Log.Info("Sosenablecount registrykey reset");

        }

        /// <summary>
        /// Returns the disable counter, or 0 in several cases: when the key has to be created, when
        /// the value is missing (GetValue returns null and ToString throws, which is caught), or
        /// when the text is not an integer.
        /// </summary>
        private static int GetSosDisableTimes()
        {
            int ret = 0;
            RegistryKey AgentKey = null;
            try
            {
                AgentKey = Registry.LocalMachine.OpenSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry, true);
            }
            catch (Exception)
            {
                Utils.Log.Info("Agent registrykey open error");
            }
            // A newly created key holds no counter yet, so this branch returns 0 without reading.
            if (AgentKey == null)
            {
                try
                {
                    AgentKey = Registry.LocalMachine.CreateSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry); //ensure the inital Agentkey exist 
                }
                catch (Exception)
                {
                    Utils.Log.Info("Agent registrykey create error, use default " + ret);
                    return ret;
                }
            }
            else
            {
                string svalue;
                try
                {
                    svalue = AgentKey.GetValue(RegistryContents.DisableSosCount).ToString();
                }
                catch (Exception e)
                {
                    Utils.Log.Warning("SosDisable key DisableSosCount get error exception:" + e.Message);
                    svalue = "0";
                }
                if (!Int32.TryParse(svalue, out ret))
                {
                    ret = 0;
                    Utils.Log.Info("SosDisable key get error, use default " + ret);
                }
            }
            return ret;
        }


        /// <summary>
        /// Increments the count of times SOS was enabled
        /// </summary>
        /// <returns></returns>
        private static Boolean CountSosEnableTimes()
        {
            int count = 0;
            RegistryKey AgentKey = null;
            try
            {
                AgentKey = Registry.LocalMachine.OpenSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry, true);
            }
            catch (Exception)
            {
                Utils.Log.Info("Sosenable registrykey open error");
            }
            if (AgentKey == null)
            {
                try
                {
                    AgentKey = Registry.LocalMachine.CreateSubKey(DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry); //ensure the inital Agentkey exist 
                }
                catch (Exception)
                {
                    Utils.Log.Info("Sosenable registrykey create error");
                    return false;
                }
            }
            string[] valuenames = AgentKey.GetValueNames();
            Boolean flagEnableSosCount = false;
            for (int i = 0; i < valuenames.Length; i++)
            {
                if (valuenames[i].Equals(RegistryContents.EnableSosCount))
                {
                    flagEnableSosCount = true;
                    break;
                }
            }
            // A missing or unparseable enable count restarts at 1; otherwise the stored count goes
            // up by one, so "4" becomes "5".
            if (flagEnableSosCount)
            {
                if (int.TryParse(AgentKey.GetValue(RegistryContents.EnableSosCount).ToString(), out count))
                {
                    count++;
                    Utils.Log.Info("Sosenable set count:" + count);
                }
                else
                {
                    count = 1;
                    Utils.Log.Info("Sosenable count error reset 1");
                }
            }
            else
            {
                count = 1;
                Utils.Log.Info("Change SOS no key reset to 1");
            }
            // This write is not inside a try block. The method returns true once it reaches this
            // point.
            AgentKey.SetValue(RegistryContents.EnableSosCount, count.ToString());
            return true;
        }
    }
}
