// Stand-in for the outside Torritix.Excalibur.NativeWrapper.BatteryChecker (the Windows power status of the
// machine). No Windows power API here: the power supplies are read from a Linux power_supply folder
// (env STUB_POWER_SUPPLY_DIR, default /sys/class/power_supply): one sub-folder per supply with a "type" file
// (Mains or Battery), "online" (1 = plugged in) for mains, "capacity" (percent) for a battery.
using System;
using System.IO;
using System.Linq;

namespace Torritix.Excalibur.NativeWrapper
{
    public static class BatteryChecker
    {
        /// <summary>True when a mains supply is online, or when there is no battery (as Windows reports a desktop).</summary>
        public static bool IsACPowerPluggedIn()
        {
            return Supplies("Mains").Any(d => Read(d, "online") == "1") || !Supplies("Battery").Any();
        }

        /// <summary>Charge of the first battery in percent; 255 (unknown, as Windows reports it) without a battery.</summary>
        public static int GetBatteryLifePercent()
        {
            string battery = Supplies("Battery").FirstOrDefault();
            return battery == null ? 255 : int.Parse(Read(battery, "capacity"));
        }

        static string[] Supplies(string type)
        {
            string root = Environment.GetEnvironmentVariable("STUB_POWER_SUPPLY_DIR") ?? "/sys/class/power_supply";
            return Directory.Exists(root) ? Directory.GetDirectories(root).OrderBy(d => d).Where(d => Read(d, "type") == type).ToArray() : new string[0];
        }

        static string Read(string dir, string name)
        {
            string file = Path.Combine(dir, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }
}
