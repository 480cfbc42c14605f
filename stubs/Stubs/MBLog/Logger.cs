// Stand-in for the outside MBLog logging library: appends formatted lines to one log file.
// The file is <base>/<relative path>, where <base> is the folder that MBLOG_DIR names, else
// CommonApplicationData/Torritix/SARemediation/log; the relative path defaults to the process name + ".log".
using System;
using System.Diagnostics;
using System.IO;

namespace MBLog
{
    public static class Logger
    {
        static readonly object sync = new object();
        static string relativePath;

        public static void SetLogRelativePath(string relative, string reserved = null)
        {
            lock (sync) { relativePath = relative; }
        }

        public static string LogFile
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("MBLOG_DIR");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", "log");
                string rel = relativePath ?? Process.GetCurrentProcess().ProcessName + ".log";
                return Path.Combine(root, rel.Replace('\\', '/'));
            }
        }

        public static void Debug(string format, params object[] args) { Write("DEBUG", format, args); }
        public static void Info(string format, params object[] args) { Write("INFO", format, args); }
        public static void Warn(string format, params object[] args) { Write("WARN", format, args); }
        public static void Error(string format, params object[] args) { Write("ERROR", format, args); }
        public static void Fatal(string format, params object[] args) { Write("FATAL", format, args); }

        static void Write(string level, string format, object[] args)
        {
            try
            {
                string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
                lock (sync)
                {
                    string file = LogFile;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}{4}",
                        DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, level, text, Environment.NewLine));
                }
            }
            catch (Exception) { }
        }
    }
}
