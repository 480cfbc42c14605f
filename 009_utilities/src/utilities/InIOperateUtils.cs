using System;
using System.IO;

namespace utilities
{
    /// <summary>
    /// Reads values from INI files ([section] then key=value lines; ';' starts a comment).
    /// </summary>
    public static class InIOperateUtils
    {
        public static string INIGetStringValue(string file, string section, string key, string defaultValue)
        {
            try
            {
                bool inSection = false;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (inSection && eq > 0 && !line.StartsWith(";")
                        && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("INIGetStringValue failed: " + file + ", " + e.Message);
            }
            return defaultValue;
        }
    }
}
