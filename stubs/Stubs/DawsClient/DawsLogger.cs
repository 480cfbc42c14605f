// Stand-in for the outside DawsClient telemetry client library: posts one event as a signed HTML form
// (application/x-www-form-urlencoded) to the telemetry backend. The backend's base URL comes from the
// environment: DAWS_TEST_URL when UseTestBackend is set, else DAWS_PRODUCTION_URL (defaults: the
// placeholder hosts of the protocol). The key values handed in are never printed, logged or written;
// the API key travels only as a SHA-256 hash, the secret key only as the HMAC key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DawsClient
{
    public enum EventType
    {
        SOS_BOOT,
        SOS_APP,
        SOS_EXIT,
        VOC_APP,
        IE1_APP,
        IE2_WHG_BIOS_LOG,
        IE3_DDPBA_LOG,
        MAILBOX_HEARTBEAT,
        CustomEvent,
        AgentStatus,
        ManifestRelevant,
        CommonAction,
        Sys,
        SOSStatus
    }

    public class Event
    {
        internal long? fileSize;
        internal int? exitCode;

        public string ApiKey { get; set; }
        public string SecretKey { get; set; }
        public EventType EventType { get; set; }
        public DateTime EventDateTime { get; set; } = DateTime.Now;
        public string AppVersion { get; set; }
        public string Url { get; set; }
        public string Filename { get; set; }
        public string FileVersion { get; set; }
        public long FileSize { get { return fileSize ?? 0; } set { fileSize = value; } }
        public int ExitCode { get { return exitCode ?? 0; } set { exitCode = value; } }
        public string ItemName { get; set; }
        public string AdditionalData1 { get; set; }
        public string AdditionalData2 { get; set; }
        public string EventTrackingCode { get; set; }
    }

    public static class DawsLogger
    {
        public static bool UseTestBackend { get; set; }

        /// <summary>
        /// True when the backend took the event (2xx); false when it failed (5xx) or could not be
        /// reached, so the caller keeps the event; throws when it refused the event (4xx).
        /// </summary>
        public static bool LogEvent(Event ev)
        {
            string baseUrl = Environment.GetEnvironmentVariable(UseTestBackend ? "DAWS_TEST_URL" : "DAWS_PRODUCTION_URL");
            if (string.IsNullOrEmpty(baseUrl))
                baseUrl = UseTestBackend ? "https://telemetry-test.example" : "https://telemetry.example";

            var fields = new Dictionary<string, string>();
            fields["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            fields["eventTypeName"] = ev.EventType.ToString();
            fields["eventDatetime"] = ev.EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            Put(fields, "appVersion", ev.AppVersion);
            Put(fields, "url", ev.Url);
            Put(fields, "filename", ev.Filename);
            Put(fields, "fileVersion", ev.FileVersion);
            Put(fields, "fileSize", ev.fileSize?.ToString(CultureInfo.InvariantCulture));
            Put(fields, "exitCode", ev.exitCode?.ToString(CultureInfo.InvariantCulture));
            Put(fields, "itemName", ev.ItemName);
            Put(fields, "additionalData1", ev.AdditionalData1);
            Put(fields, "additionalData2", ev.AdditionalData2);
            Put(fields, "eventTrackingCode", ev.EventTrackingCode);
            // Signature: key=value pairs sorted by key, joined with '|', HMAC-SHA256 with the secret key.
            string signed = string.Join("|", fields.Keys.OrderBy(k => k).Select(k => k + "=" + fields[k]));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ev.SecretKey ?? string.Empty)))
                fields["hmac"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));

            byte[] body = Encoding.UTF8.GetBytes(string.Join("&",
                fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(baseUrl);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = 30000;
                using (var sha = SHA256.Create())
                    request.Headers["X-Torritix-DawsApiKey"] = BitConverter.ToString(
                        sha.ComputeHash(Encoding.UTF8.GetBytes(ev.ApiKey ?? string.Empty))).Replace("-", "").ToLowerInvariant();
                using (Stream s = request.GetRequestStream())
                    s.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                    return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
            }
            catch (WebException e) when (e.Response is HttpWebResponse refused)
            {
                int status = (int)refused.StatusCode;
                refused.Close();
                if (status >= 400 && status < 500)
                    throw new InvalidOperationException("The telemetry backend refused the event: HTTP " + status);
                return false;
            }
            catch (WebException)
            {
                return false;
            }
        }

        private static void Put(Dictionary<string, string> fields, string key, string value)
        {
            if (value != null)
                fields[key] = value;
        }
    }
}
