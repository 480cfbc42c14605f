/*
 * Keeps the file lists for one partition as the resolve steps fill them in. These are backend
 * files parsed from the signed manifest, local files from the partition's local manifest, and the
 * delete and registry nodes that apply to it. createFullPartitionList makes one instance per
 * configured partition, and parsing fills FullBackendFiles and FullLocalFiles. SetUpdatedFiles
 * then records the files still to download, with their download URLs rebuilt. Reset returns an
 * instance to its freshly built state so the steps can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using utilities.Loggers;
using utilities;
using xmlhelper;

namespace PrisaRix
{
    class PartitionFileListManage
    {
        #region member
        public PartitionType Type { get; private set; }
        public List<DeleteNodeInfo> DelNodesList;
        public List<RegistryChangeInfo> RegChangesList;
        public List<BackendFileInfo> FullBackendFiles;
        /// <summary>
        /// Stays null until SetUpdatedFiles gets a non-empty list, and a null value makes
        /// BuildManifestForDeployer skip this partition's files.
        /// </summary>
        public List<BackendFileInfo> UpdatedFiles { get; private set; }
        public List<LocalFileInfo> FullLocalFiles;
        public List<LocalFileInfo> ObsoleteLocalFiles;
        private Backend.ManifestConfig _manifestConfig;
        #endregion

        #region method
        public PartitionFileListManage(PartitionType type)
        {
            this.Type = type;
            this.FullBackendFiles = new List<BackendFileInfo>();
            this.UpdatedFiles = null;
            this.FullLocalFiles = new List<LocalFileInfo>();
            this.ObsoleteLocalFiles = null;
            _manifestConfig = Backend.PartitionConfig.GetManifestConfig(type);
        }

        /// <summary>
        /// Makes one instance per entry of Backend.Partitions, in that order, so later steps that
        /// walk the result see partitions in configuration order.
        /// </summary>
        public static List<PartitionFileListManage> createFullPartitionList()
        {
            List<PartitionFileListManage> result = new List<PartitionFileListManage>();
            PartitionFileListManage ptm;
            foreach (Backend.PartitionConfig partition in Backend.Partitions)
            {
                ptm = new PartitionFileListManage(partition.Type);
                result.Add(ptm);
            }

            return result;
        }

        /// <summary>
        /// The list is copied, but each entry's FileInfo is a reference-type object shared with the
        /// caller's list, so the URL rewrite below is seen through both lists. isPrevious is passed
        /// on unchanged to the manifest config's URL builder.
        /// </summary>
        public void SetUpdatedFiles(List<BackendFileInfo> updatedFiles, bool isPrevious = false)
        {
            Utils.Log.FatalIf(this.UpdatedFiles == null, "UpdatedFiles can be changed only once!");
            if (updatedFiles != null && 0 < updatedFiles.Count)
            {
                this.UpdatedFiles = new List<BackendFileInfo>(updatedFiles);
                foreach (BackendFileInfo backendFileInfo in this.UpdatedFiles)
                {
                    // The target path in xml contains "/" or "\".
                    backendFileInfo.FileInfo.URL = _manifestConfig.GenerateBackendURL(backendFileInfo.FileInfo.URL, isPrevious);
                }
            }
            else
            {
                Utils.Log.Info("PartitionFileListManage.SetUpdatedFiles list is empty");
            }
        }

        /// <summary>
        /// Type and the manifest config are kept. The delete and registry lists go back to null,
        /// which the backend parse treats as not yet created and rebuilds on first use.
        /// </summary>
        public void Reset()
        {
            Utils.Log.Info("PartitionFileListManage.Reset enter");
            FullBackendFiles = new List<BackendFileInfo>();
            UpdatedFiles = null;
            FullLocalFiles = new List<LocalFileInfo>();
            ObsoleteLocalFiles = null;
            DelNodesList = null;
            RegChangesList = null;
        }

        public string GetLocalSavedFileFullPath(string baseDir, BackendFileInfo backendFile)
        {
            return Local.LocalFolderConfig.FindLocalFolderConfig(Type).GetLocalSavedFileFullPath(baseDir, backendFile.FileInfo.TargetPath);
        }
        #endregion
    }
}
