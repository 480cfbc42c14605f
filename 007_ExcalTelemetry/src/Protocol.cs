/*
 * Holds the wire constants of the telemetry protocol and signs request parameters. The constants
 * cover endpoint bases, header names, the timestamp format and parameter keys, alongside enums for
 * event types. GenerateHmac flattens a NameValueCollection into one canonical string, and
 * ComputeHash turns that string into an HMAC-SHA256 value. Sender and receiver must build the same
 * string from the same parameters for their signatures to match.
 */
using System;
using System.Linq;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using utilities;

namespace Excal.Telemetry
{
    public class Protocol
    {
        public const string TEST_ENV_URL    = "https://telemetry-test.example";
        public const string PRODUCT_ENV_URL = "https://telemetry.example";

        public const string HTTP_HEADER_DEVICEINFO = "X-Torritix-DeviceInfo";
        public const string HTTP_HEADER_DAWSAPIKEY = "X-Torritix-DawsApiKey";

        /// <summary>
        /// 24-hour clock with three-digit milliseconds.
        /// </summary>
        public const string DateTimeFmt = "yyyy-MM-dd HH:mm:ss.fff";

        // Common Daws API parameters.
        public const string P_TS          = "ts";
        public const string P_HMAC        = "hmac";
        public const string P_EVENTTYPENAME   = "eventTypeName";
        public const string P_EVENTDATETIME   = "eventDatetime";
        public const string P_APPVERSION      = "appVersion";

        // Addtional data
        public const string P_URL         = "url";
        public const string P_FILENAME    = "filename";
        public const string P_FILEVERSION = "fileVersion";
        public const string P_FILESIZE    = "fileSize";
        public const string P_EXITCODE    = "exitCode";
        public const string P_ITEMNAME    = "itemName";
        public const string P_ADDITIONALDATA1 = "additionalData1";
        public const string P_ADDITIONALDATA2 = "additionalData2";
        public const string P_TELEMETRYDATA   = "telemetryData";
        public const string P_EVENTTRACKINGCODE = "eventTrackingCode";

        // event type
        public const string PT_ACTION = "Action";

        /// <summary>
        /// Enum.ToString gives the member name, so EventType.CustomEvent.ToString() yields
        /// "CustomEvent".
        /// </summary>
        public enum EventType
        {
            DownloadStarted         = 0,
            DownloadCompleted       = 1,
            DownloadFailed          = 2,
            InstallationStarted     = 3,
            InstallationCompleted   = 4,
            InstallationFailed      = 5,
            ApplicationHeartbeat    = 6,
            ApplicationStarted      = 7,
            ApplicationExited       = 8,
            ApplicationCrashed      = 9,
            SystemShutdown          = 10,
            SystemReboot            = 11,
            SystemSleep             = 12,
            SystemHibernate         = 13,
            SystemResume            = 14,
            BandwidthTested         = 15,
            DeviceInfoChanged       = 16,
            ClientReset             = 17,
            ButtonClicked           = 18,
            OneTimePing             = 19,
            NavigationAction        = 20,
            ClickAction             = 21,
            LoginAction             = 22,
            NotificationAction      = 23,
            YellowBangFound         = 24, // telemetry
            MenuItemClicked         = 25, // telemetry
            CustomEvent             = 26, // OS_RI
        }

        // Use to locally decide where the event should be sent to.
        public enum ActionType
        {
            LogEvent     = 0,
            LogTelemetry = 1,
        }

        public enum AppSessionMnemonicNames
        {
            osritool  = 0,
            sossession = 1,
        }

        public const string XDEV_ST       = "st";
        public const string XDEV_PN       = "pn";
        public const string XDEV_PID      = "pid";
        public const string XDEV_EULA     = "eula";
        public const string XDEV_LC       = "lc";
        public const string XDEV_BN       = "bn";
        public const string XDEV_BV       = "bv";
        public const string XDEV_OSTYPE   = "ostype";
        public const string XDEV_OSVER    = "osver";
        public const string XDEV_OSOTHER  = "osother";
        public const string XDEV_GBF      = "gbf";
        public const string XDEV_M        = "m";
        public const string XDEV_OCD      = "ocd";
        public const string XDEV_BR       = "br";
        public const string XDEV_CPU      = "cpu";
        public const string XDEV_GEOID    = "geoid";
        public const string XDEV_DNV      = "dnv";

        /// <summary>
        /// Generates HMAC phrase. Excludes HMAC from the HMAC computation
        /// </summary>
        public static string GenerateHmac(string secretKey, NameValueCollection nvc)
        {
            Utils.Log.Debug(String.Format("Protocol.GenerateHmac"));
            var hmacKeyVal = new StringBuilder();
            // OrderBy with the default string comparer sorts keys culture-sensitively, not by
            // ordinal, so both ends need the same ordering.
            foreach (var key in nvc.AllKeys.OrderBy(k => k))
            {
                // The hmac key is skipped in any letter case because the signature cannot cover
                // itself; this also lets a collection that already carries hmac be signed again.
                if (key.ToLower() == P_HMAC) continue;
                // Example: {ts=5, appVersion=1.0, hmac=x} builds "appVersion=1.0|ts=5|" here; a
                // key holding several values contributes them comma-joined, as NameValueCollection
                // returns them.
                hmacKeyVal.AppendFormat("{0}={1}|", key, nvc[key]);
            }
            // TrimEnd removes every trailing '|', including any that end the last value itself.
            string val  = hmacKeyVal.ToString().TrimEnd('|');
            string hmac = ComputeHash(secretKey, val);
            return hmac;
        }

        /// <summary>
        /// Generates HMAC
        /// </summary>
        public static string ComputeHash(string secretKey, string stringToHash)
        {
            Utils.Log.Debug(String.Format("Protocol.ComputeHash(): stringToHash=[{0}]", stringToHash));
            // Key and message are both UTF-8 encoded, so non-ASCII text is hashed by its UTF-8
            // bytes.
            byte[] key   = Encoding.UTF8.GetBytes(secretKey);
            byte[] input = Encoding.UTF8.GetBytes(stringToHash);
            string hash;
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                // HMAC-SHA256 yields 32 bytes, which Base64 renders as a 44-character string
                // ending in "=".
                hash = Convert.ToBase64String(hmac.ComputeHash(input));
            }
            return hash;
        }
    }
}
