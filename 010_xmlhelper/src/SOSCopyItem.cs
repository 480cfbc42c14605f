/*
 * Describes one copy of a source file into a path on a target partition, optionally inside a
 * container image, and classifies that target. The constructor checks through FatalIf that source,
 * partition and target path are non-blank. The Is* methods compare TargetPartition by exact,
 * case-sensitive name and look at Container. Several can be true at once: MainOS with no container
 * is both a non-image update and a MainOS update.
 */
using System;
using utilities;

namespace xmlhelper
{
    public class SOSCopyItem
    {
        public bool IsFile { get; private set; }

        public string SourcePath { get; private set; }
        public string TargetPartition { get; private set; }
        public string TargetPath { get; private set; }
        public string Container { get; private set; }

        public bool DriverInject { get; private set; }

        /// <summary>
        /// isFlie defaults to true. strContainer may be null or empty, which the classifiers read
        /// as no container.
        /// </summary>
        public SOSCopyItem(string sourcePath, string targetPartition, string targetPath, string strContainer, bool driverInject, bool isFlie = true)
        {
            Utils.Log.FatalIf((!string.IsNullOrWhiteSpace(sourcePath))
                           && (!string.IsNullOrWhiteSpace(targetPartition))
                           && (!string.IsNullOrWhiteSpace(targetPath)), null);
            SourcePath = sourcePath;
            TargetPartition = targetPartition;
            TargetPath = targetPath;
            IsFile = isFlie;
            Container = strContainer;
            DriverInject = driverInject;
        }

        #region Target Type

        /// <summary>
        /// True for targets written directly rather than into an image: ESP always, and
        /// TorritixSupport or MainOS only when no container is given.
        /// </summary>
        public bool IsNonWimUpdate()
        {
            if (TargetPartition == "TorritixSupport" && string.IsNullOrEmpty(Container)
                || (TargetPartition == "ESP")
                || (TargetPartition == "MainOS" && string.IsNullOrEmpty(Container)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The partition name must match exactly, while the container path is compared ignoring
        /// case in the current culture, so /SOURCES/SOS.WIM also matches.
        /// </summary>
        public bool IsSosWimUpdate()
        {
            if (TargetPartition == "TorritixSupport" && string.Equals(Container, "/sources/sos.wim", StringComparison.CurrentCultureIgnoreCase))
                return true;

            return false;
        }

        public bool IsWreWimUpdate()
        {
            // The WinRE container path uses backslashes and has no leading separator, unlike the
            // sos.wim path.
            if (TargetPartition == "WINREWIM" && string.Equals(Container, "recovery\\windowsre\\winre.wim", StringComparison.CurrentCultureIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// True for every MainOS target, with or without a container, unlike IsNonWimUpdate.
        /// </summary>
        public bool IsMainOSUpdate()
        {
            if (TargetPartition == "MainOS")
                return true;

            return false;
        }

        public bool IsDSPUpdate()
        {
            if (TargetPartition == "TorritixSupport")
                return true;

            return false;
        }

        public bool IsESPUpdate()
        {
            if (TargetPartition == "ESP")
                return true;

            return false;
        }
        #endregion
    }
}
