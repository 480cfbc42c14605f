using System;
using System.IO;

namespace utilities
{
    /// <summary>
    /// Maps paths given relative to a drive root, such as "Program Files\\Torritix\\x", to full
    /// paths on the running system.
    /// </summary>
    public class MainOSPartition
    {
        #region Torritix Excalibur Key MainOS folder

        private static readonly string EXCALIBUR_TORRITIX_NAME = "Torritix";

        /// <summary>
        /// ProgramW6432 is defined only on 64-bit Windows. If it is missing, the Program Files
        /// folder of the running process is used.
        /// </summary>
        private static readonly string EXCALIBUR_PROGRAMFILES_FOLDER =
            Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432")
                         ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), EXCALIBUR_TORRITIX_NAME);

        private static readonly string EXCALIBUR_PROMGRAMDATA_FOLDER =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), EXCALIBUR_TORRITIX_NAME);

        /// <summary>
        /// The fixed English form matches targets recorded on systems whose Program Files folder
        /// has another name or drive.
        /// </summary>
        private static readonly string EXCALIBUR_PROGRAMFILES_EN_NAME =
            $@"Program Files{Path.DirectorySeparatorChar}{EXCALIBUR_TORRITIX_NAME}";

        private static readonly string EXCALIBUR_PROGRAMFILES_ROOT =
            new DirectoryInfo(EXCALIBUR_PROGRAMFILES_FOLDER).Root.ToString();

        private static readonly string EXCALIBUR_PROMGRAMDATA_ROOT =
            new DirectoryInfo(EXCALIBUR_PROMGRAMDATA_FOLDER).Root.ToString();

        /// <summary>
        /// The root is removed, for example "C:\\Program Files\\Torritix" becomes "Program
        /// Files\\Torritix".
        /// </summary>
        private static readonly string EXCALIBUR_PROGRAMFILES_NAME =
            EXCALIBUR_PROGRAMFILES_FOLDER.Replace(EXCALIBUR_PROGRAMFILES_ROOT, string.Empty);

        private static readonly string EXCALIBUR_PROMGRAMDATA_NAME =
            EXCALIBUR_PROMGRAMDATA_FOLDER.Replace(EXCALIBUR_PROMGRAMDATA_ROOT, string.Empty);
        #endregion

        /// <summary>
        /// target must be root-relative and non-null. A full path with a drive letter never matches
        /// the prefixes.
        /// </summary>
        public static bool IsVaildMainOSFile(string target)
        {
            if (!target.StartsWith(EXCALIBUR_PROGRAMFILES_NAME, StringComparison.CurrentCultureIgnoreCase)
                && !target.StartsWith(EXCALIBUR_PROGRAMFILES_EN_NAME, StringComparison.CurrentCultureIgnoreCase)
                && !target.StartsWith(EXCALIBUR_PROMGRAMDATA_NAME, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            return true;
        }

        public static string GetLocalFullPath(string target)
        {
            // ProgramData is checked first. Anything else is assumed to be under Program Files, so
            // call IsVaildMainOSFile first.
            if (target.StartsWith(EXCALIBUR_PROMGRAMDATA_NAME, StringComparison.CurrentCultureIgnoreCase))
            {
                // Only the leading prefix is removed, as matched by the StartsWith test above.
                target = target.Substring(EXCALIBUR_PROMGRAMDATA_NAME.Length);
                if (target.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    // The leading separator is removed, because Path.Combine would treat "\\x" as
                    // rooted and drop the base folder.
                    target = target.Substring(1);
                }
                target = Path.Combine(EXCALIBUR_PROMGRAMDATA_FOLDER, target);
            }
            else // EXCALIBUR_PROGRAMFILES_NAME or EXCALIBUR_PROGRAMFILES_EN_NAME
            {
                if (target.StartsWith(EXCALIBUR_PROGRAMFILES_NAME, StringComparison.CurrentCultureIgnoreCase))
                {
                    target = target.Substring(EXCALIBUR_PROGRAMFILES_NAME.Length);
                }
                else if (target.StartsWith(EXCALIBUR_PROGRAMFILES_EN_NAME, StringComparison.CurrentCultureIgnoreCase))
                {
                    target = target.Substring(EXCALIBUR_PROGRAMFILES_EN_NAME.Length);
                }
                if (target.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    target = target.Substring(1);
                }
                target = Path.Combine(EXCALIBUR_PROGRAMFILES_FOLDER, target);
            }

            return target;
        }
    }
}
