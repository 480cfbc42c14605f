/*
 * Collects machine and environment facts into a string dictionary when it is constructed, keyed by
 * short codes. It serializes them as a semicolon-separated key=value list. The values come from
 * SystemInfo calls, from the current culture and region, and from the version resource of the
 * default browser executable. Build is a factory that returns a new header that is already filled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace Excal.Telemetry
{
    public class DeviceInfoHeader : Dictionary<string,string>
    {
        /// <summary>
        /// The constructor fills the dictionary, so calling Init again throws ArgumentException,
        /// because Dictionary.Add rejects duplicate keys.
        /// </summary>
        public DeviceInfoHeader() { Init(); }

        public void Init()
        {
            Add("st", SystemInfo.GetServiceTag());
            Add("pn", SystemInfo.GetPlatformName());
            Add("pid", SystemInfo.GetPlatformID());
            // The "eula" entry is always the fixed text "0".
            Add("eula", (0).ToString());
            Add("lc", CultureInfo.CurrentCulture.Name);
            string browser = SystemInfo.GetDefBrowser();
            // The two browser entries are added only when a browser path is found.
            // FileVersionInfo.GetVersionInfo throws FileNotFoundException if that path does not
            // name an existing file.
            if (!string.IsNullOrEmpty(browser))
            {
                FileVersionInfo fileinfo = FileVersionInfo.GetVersionInfo(browser);
                Add("bn", fileinfo.ProductName);
                Add("bv", fileinfo.ProductVersion);
            }
            Add("ostype", SystemInfo.GetOsType());
            Add("osver", SystemInfo.GetOsVer());
            Add("osother", SystemInfo.GetOsSKU());
            // Numeric sizes are turned into text with ToString under the current culture.
            Add("gbf", SystemInfo.GetMainDriveFreeSize().ToString());
            Add("m", SystemInfo.GetTotalMemSize().ToString());
            Add("ocd", SystemInfo.GetOOBETimeStamp());
            Add("br", SystemInfo.GetBiosVersion());
            Add("cpu", SystemInfo.GetProcessorName());
            Add("geoid", RegionInfo.CurrentRegion.GeoId.ToString());
            Add("dnv", SystemInfo.GetLatestDNetVer());

        }
        /// <summary>
        /// Skips entries whose value is null, empty or whitespace, and joins the rest in dictionary
        /// order. For example, {"st":"X1","pn":"","lc":"en-US"} becomes "st=X1;lc=en-US;", and the
        /// trailing ';' is then trimmed.
        /// </summary>
        public override string ToString()
        {
            string qs = string.Empty;

            foreach (KeyValuePair<string, string> kv in this)
            {
                //filter null
                if (!string.IsNullOrEmpty(kv.Value) && !string.IsNullOrWhiteSpace(kv.Value)) 
                    qs += string.Format("{0}={1};", kv.Key, kv.Value);
            }

            qs = qs.TrimEnd(';');
            return qs;
        }
       

        public static DeviceInfoHeader Build() 
        {
            DeviceInfoHeader dh = new DeviceInfoHeader();

            return dh; 
        }

    }
}
