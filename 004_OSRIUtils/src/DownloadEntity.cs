/*
 * Plain data for downloads: timeout and retry constants, a file entry per URL and target path with
 * its SHA-256 and status flags, and groups of entries under a type and an id. Two file entries are
 * equal when their URL, path and hash match; their flags and group type do not count.
 */
using System;
using System.Collections.Generic;

namespace OSRIUtils
{
    public class DownloadConstants
    {
        /// <summary>
        /// ReTryInternal is a delay in milliseconds, so 1000 means one second.
        /// </summary>
        public const int TimeOutCount = 60;

        public const int ReTryMaxCount = 3;

        public const int ReTryInternal = 1000; //retry after 1s
    }

    public class DownloadSourceFile
    {
        public string Url { get; set; }

        public string Path { get; set; }

        public string Sha256 { get; set; }

        public bool IsDownloaded { get; set; }

        public bool IsIgnore { get; set; }

        public DownloadGroupType GroupType { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            DownloadSourceFile downloadObj = obj as DownloadSourceFile;

            return downloadObj != null
                              && string.Equals(Url, downloadObj.Url)
                              && string.Equals(Path, downloadObj.Path)
                              && string.Equals(Sha256, downloadObj.Sha256);
        }

        /// <summary>
        /// Sha256 is lower-cased only for hashing, while Equals compares it exactly, so equal
        /// entries still get equal hashes. Url and Path must be non-null here, because GetHashCode
        /// is called on them directly.
        /// </summary>
        public override int GetHashCode()
        {
            return Url.GetHashCode()
                ^ Path.GetHashCode()
                ^ (!string.IsNullOrWhiteSpace(Sha256) ? Sha256.ToLower().GetHashCode() : -1);
        }
    }

    public class DownloadGroup
    {
        public DownloadGroupType DownloadGroupType { get; set; }

        public List<DownloadSourceFile> FileList { get; set; }

        public string SwbId { get; set; }
    }

}
