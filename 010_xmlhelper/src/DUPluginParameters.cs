/*
 * Carries the inputs for a plugin run as settable properties: the download and base folders,
 * Windows installers, SOS copy, delete and registry actions, per-partition backend files and copy
 * time estimates, with ToString giving a one-line log form.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using xmlhelper;
using xmlhelper.Win;
using utilities;

namespace xmlhelper
{
    public class DUPluginParameters
    {
        //for sos
        public string DownloadDir       { get; set; }
        public string Sos_base_folder    { get; set; }
        public string Soswim_base_folder    { get; set; }
        public string Winre_base_folder    { get; set; }

        //for windows
        public List<InstallerInfo> WindowsInstallers  { get; set; }

        public List<SOSCopyItem> Copies { get; set; }
        public List<DeleteNodeInfo> DelNodes { get; set; }
        public List<RegistryChangeInfo> RegistryChanges { get; set; }

        /// <summary>
        /// Same shape as the map BackendManifestsCopy.Parse fills; ToString counts partitions here,
        /// not files.
        /// </summary>
        public Dictionary<PartitionType, List<BackendFileInfo>> PartitionFiles { get; set; }

        public int SOSCopyEstimatedSeconds { get; set; }
        public int SoswimCopyEstimatedSeconds { get; set; }
        public int WinrewimCopyEstimatedSeconds { get; set; }

        /// <summary>
        /// Only DownloadDir is set here; every other property stays null or 0 until the caller
        /// assigns it.
        /// </summary>
        public DUPluginParameters(string downloadDir = null)
        {
            DownloadDir = downloadDir;
        }

        /// <summary>
        /// Builds "name:value" pairs joined by "&amp;", reporting each list by its count and a null
        /// list as 0; e.g. two Copies and null DelNodes give "...Copies:2&amp;DelNodes:0&amp;...".
        /// The last pair has no trailing separator.
        /// </summary>
        public override string ToString()
        {
            var strBuilder = new StringBuilder();
            string strSeparator = "&";
            strBuilder.Append("DownloadDir:" + DownloadDir + strSeparator)
                      .Append("Sos_base_folder:" + Sos_base_folder + strSeparator)
                      .Append("Soswim_base_folder:" + Soswim_base_folder + strSeparator)
                      .Append("Winre_base_folder:" + Winre_base_folder + strSeparator)
                      .Append("WindowsInstallers:" + ((WindowsInstallers == null) ? 0 : WindowsInstallers.Count).ToString() + strSeparator)
                      .Append("Copies:" + ((Copies == null) ? 0 : Copies.Count).ToString() + strSeparator)
                      .Append("DelNodes:" + ((DelNodes == null) ? 0 : DelNodes.Count).ToString() + strSeparator)
                      .Append("RegistryChanges:" + ((RegistryChanges == null) ? 0 : RegistryChanges.Count).ToString() + strSeparator)
                      .Append("PartitionFiles:" + ((PartitionFiles == null) ? 0 : PartitionFiles.Count).ToString() + strSeparator)
                      .Append("SOSCopyEstimatedSeconds:" + SOSCopyEstimatedSeconds + strSeparator)
                      .Append("SoswimCopyEstimatedSeconds:" + SoswimCopyEstimatedSeconds + strSeparator)
                      .Append("WinrewimCopyEstimatedSeconds:" + WinrewimCopyEstimatedSeconds);

            return strBuilder.ToString();
        }
    }
}
