using System;
using System.Collections.Generic;
using System.IO;

namespace utilities
{
    /// <summary>
    /// Line-based text files (the update-failure record and similar small files).
    /// </summary>
    public static class Txt_Utils
    {
        public static bool DeleteTxt(string path)
        {
            return FileUtils.DeleteFileQuietly(path);
        }

        /// <summary>Appends one line, creating the file and its folder when missing.</summary>
        public static bool WriteToTxt(string path, string line)
        {
            try
            {
                Utils.CreateFileDirectory(path);
                File.AppendAllText(path, line + Environment.NewLine);
                return true;
            }
            catch (Exception e)
            {
                Utils.Log.Error("WriteToTxt failed: " + path + ", " + e.Message);
                return false;
            }
        }

        /// <summary>All lines of the file; null when it is missing or unreadable.</summary>
        public static List<string> ReadAllLines(string path)
        {
            try
            {
                return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : null;
            }
            catch (Exception e)
            {
                Utils.Log.Error("ReadAllLines failed: " + path + ", " + e.Message);
                return null;
            }
        }
    }
}
