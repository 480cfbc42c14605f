/*
 * Decides whether an update may run given the power state. On AC power it always allows it. On
 * battery it refuses only when the download contains an SOS/TorritixSupport or SOS/ESP directory
 * and the battery is at or below MIN_UPDATE_POWER percent. Any exception during these checks also
 * refuses.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Torritix.Excalibur.NativeWrapper;
using Microsoft.Win32;
using Deployer.Resx;
using utilities;

namespace Deployer
{
    class PowerChecker
    {
        /// <summary>
        /// The threshold is inclusive: 50 percent blocks, 51 allows. It is public and mutable, so
        /// callers can change it before checking.
        /// </summary>
        public static int MIN_UPDATE_POWER = 50;
        static private bool isUpdatingSOS(string downloadBase)
        {
            Utils.Log.TraceFunctionCall();
            string SOSDirectory = System.IO.Path.Combine(downloadBase, "SOS/TorritixSupport");
            string ESPDirectory = System.IO.Path.Combine(downloadBase, "SOS/ESP");
            // Either directory alone is enough to count as an SOS update.
            if (Directory.Exists(SOSDirectory) || Directory.Exists(ESPDirectory))
            {
                return true;
            }
            return false;
        }

        static public bool isPowerSupportUpdate(string downloadBase)
        {
            Utils.Log.TraceFunctionCall();
            bool retVal = true;
            try
            {
                if (!BatteryChecker.IsACPowerPluggedIn())
                {
                    Utils.Log.Info("PowerChecker.isPowerSupportUpdate(): power is not plugged in");
                    if (isUpdatingSOS(downloadBase))
                    {
                        // This check is reached only on battery with SOS content present; other
                        // battery updates pass at any charge.
                        if (BatteryChecker.GetBatteryLifePercent() <= MIN_UPDATE_POWER)
                        {
                            Utils.Log.Warning($"PowerChecker.isPowerSupportUpdate(): battery life percent <= {MIN_UPDATE_POWER}");
                            retVal = false;
                        }
                    }

                }
                else
                {
                    Utils.Log.Info("PowerChecker.isPowerSupportUpdate(): power is plugged in");
                }
            }
            catch (Exception e)
            {
                Utils.Log.Info($"PowerChecker.isPowerSupportUpdate(): Got exception {e}");
                // A failed power or directory query is treated as unsafe to update.
                retVal = false;
            }
            
            return retVal;
        }
    }
}
