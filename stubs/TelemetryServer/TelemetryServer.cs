// Stand-in for the telemetry backend (which can't be had): listens on 127.0.0.1, takes form POSTs on any
// path, records each one (path, answer and form fields, without hmac and itemName) as a JSON line and
// answers with the status it is set to (200 takes the event, 5xx fails it, 4xx refuses it).
// Usage: TelemetryServer.exe <port> [record file] [status]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace TelemetryServer
{
    public class Backend : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string recordFile;

        /// <summary>Form fields of each request taken, in order of arrival; "path" holds the request path.</summary>
        public List<Dictionary<string, string>> Received { get; } = new List<Dictionary<string, string>>();

        /// <summary>HTTP status given to every request.</summary>
        public int Status { get; set; } = 200;

        public Backend(int port, string recordFile = null)
        {
            this.recordFile = recordFile;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var fields = new Dictionary<string, string> { { "path", context.Request.Url.AbsolutePath } };
                foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Split(new[] { '=' }, 2);
                    string key = Uri.UnescapeDataString(kv[0].Replace('+', ' '));
                    if (key != "hmac" && key != "itemName")
                        fields[key] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                }
                int status = Status;
                string line = "{\"status\":" + status + "," + string.Join(",", fields.Select(f => Json(f.Key) + ":" + Json(f.Value))) + "}";
                lock (Received)
                {
                    Received.Add(fields);
                    if (recordFile != null)
                        File.AppendAllText(recordFile, line + Environment.NewLine);
                }
                Console.WriteLine(line);
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        }

        private static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: TelemetryServer.exe <port> [record file] [status]");
                return;
            }
            var backend = new Backend(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            if (args.Length > 2)
                backend.Status = int.Parse(args[2]);
            Console.WriteLine("Telemetry backend stand-in on http://127.0.0.1:{0}/ answering {1}", args[0], backend.Status);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
