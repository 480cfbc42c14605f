using System;
using System.IO;

namespace utilities
{
    /// <summary>
    /// Records the version of a WIM image in a text file.
    /// </summary>
    public class WimVersionUtils
    {
        /// <summary>
        /// Writes the WIM's path and the product version of its first image into dstFile. Throws
        /// when the WIM is missing or no version can be read from it, and then writes nothing.
        /// </summary>
        public void Collectwimversion(string dstFile, string wimPath)
        {
            if (!File.Exists(wimPath))
            {
                throw new FileNotFoundException("WIM not found", wimPath);
            }
            string version = DismUtils.Instance.GetWimVersion(wimPath);
            if (string.IsNullOrEmpty(version))
            {
                throw new InvalidDataException("No version read from " + wimPath);
            }
            File.WriteAllLines(dstFile, new string[] { "WimFile:" + wimPath, "WimVersion:" + version });
        }
    }
}
