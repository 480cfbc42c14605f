using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;

namespace utilities
{
    /// <summary>
    /// One ePSA diagnostics log as the firmware leaves it on the ESP: the values of the root
    /// element's attributes and of its leaf elements, by name, in file order.
    /// </summary>
    public class DiagsLog
    {
        public NameValueCollection Values { get; } = new NameValueCollection();

        /// <summary>Number of the diagnostics run that wrote the log.</summary>
        public string LogNum { get { return Values["LogNum"]; } }

        /// <summary>One "name=value" line per value.</summary>
        public override string ToString()
        {
            return string.Join(Environment.NewLine, Values.AllKeys.Select(k => k + "=" + Values[k]));
        }
    }

    /// <summary>
    /// Reads the current ePSA diagnostics log (EFI/Torritix/logs/diags_current.xml) from a mounted ESP.
    /// </summary>
    public class DiagsLogReader
    {
        public DiagsLogReader(string espRoot)
        {
            Current = Read(espRoot);
        }

        /// <summary>The current log; null when the ESP is not mounted or holds no readable log.</summary>
        public DiagsLog Current { get; private set; }

        /// <summary>The ePSA version named in the current log, else "unknown".</summary>
        public static string ReadESPAversion(string espRoot)
        {
            DiagsLog log = Read(espRoot);
            return log?.Values["ePSAVersion"] ?? "unknown";
        }

        private static DiagsLog Read(string espRoot)
        {
            if (string.IsNullOrEmpty(espRoot))
                return null;
            string file = Path.Combine(espRoot, "EFI", "Torritix", "logs", "diags_current.xml");
            try
            {
                if (!File.Exists(file))
                    return null;
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                DiagsLog log = new DiagsLog();
                foreach (XmlAttribute a in doc.DocumentElement.Attributes)
                    log.Values.Set(a.Name, a.Value);
                foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                {
                    if (n is XmlElement && n.SelectSingleNode("*") == null)
                        log.Values.Set(n.LocalName, n.InnerText.Trim());
                }
                return log;
            }
            catch (Exception e)
            {
                Utils.Log.Error("DiagsLogReader: can't read " + file + ": " + e.Message);
                return null;
            }
        }
    }
}
