using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace PrisaRix
{
    /// <summary>
    /// Information of an downloaded result.
    /// </summary>
    public class InstallResult
    {
        /// <summary>
        /// All fields are public and filled directly by the caller. None is checked or given a
        /// default.
        /// </summary>
        public string status;
        public string appName;
        public string version;
        public string logPath;

        public InstallResult() { }
    }

    public class UpdateResult
    {
        public bool shouldRestartSystem;
        /// <summary>
        /// Stays null unless the creator assigns it.
        /// </summary>
        public List<InstallResult> installResults;

        public UpdateResult() { }
    }
    /// <summary>
    /// Resource information for downloading.
    /// </summary>
    public class ResourceInfo
    {
        /// <remarks>
        /// The URL where the package resource is downloaded from.
        /// </remarks>
        public string resourceLocation;
        /// <remarks>
        /// The path where the package resource is downloaded to.
        /// </remarks>
        public string absolutePath;
        /// <remarks>
        /// The signature of the package to verify, used by DUP internal.
        /// </remarks>
        public string signature;

        public ResourceInfo() { }
    }
    /// <summary>
    /// Information of one App that DUP need to download.
    /// </summary>
    public class DownloadInfo
    {
        /// <remarks>
        /// The application name of the list of resources belongs to and it will be some
        /// GUID format string. It will be unique in different APP, this will help Plugin
        /// to identify different application.
        /// </remarks>
        public string applicationName;
        /// <remarks>
        /// The resources to be downloaded.
        /// </remarks>
        public List<ResourceInfo> listResources;
        /// <remarks>
        /// Credential for downloading the files from specific network location.
        /// If credential is not specfied, null should be used.
        /// </remarks>
        public NetworkCredential credentials;
        /// <remarks>
        /// Optional parameters that may be used by the plugin or DUP.
        /// </remarks>
        public Dictionary<string, string> options;

        public DownloadInfo()
        {
            options = new Dictionary<string, string>();
        }

        /// <summary>
        /// Formats a log line. A null resource list and an empty or null options map are both shown
        /// as "null". A null entry inside the resource list would throw here.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("DownloadInfo:");
            if (!string.IsNullOrEmpty(applicationName))
            {
                sb.Append("{AppName:").Append(applicationName).Append("}");
            }
            else
            {
                sb.Append("{AppName:null}");
            }

            sb.Append(" {listResources:");
            if (listResources == null)
            {
                sb.Append("null}");
            }
            else
            {
                sb.Append(" count:").Append(listResources.Count).Append(" ");
                foreach (ResourceInfo info in listResources)
                {
                    // Each resource prints on its own line as location, path, signature; a null
                    // field prints as an empty string.
                    sb.Append("\n{").Append(info.resourceLocation).Append(", ")
                            .Append(info.absolutePath).Append(", ").Append(info.signature).Append("}");
                }
                sb.Append("}");
            }

            sb.Append(" {options:");
            if (options == null || options.Count < 1)
            {
                sb.Append("null}");
            }
            else
            {
                sb.Append(" count:").Append(options.Count).Append(" ");
                foreach (KeyValuePair<string, string> p in options)
                {
                    sb.Append("\n{").Append(p.Key).Append(":")
                            .Append(p.Value == null ? "null" : p.Value.ToString())
                            .Append(" }");
                }
                sb.Append("}");
            }
            return sb.ToString();
        }
    }

    public class LaunchConfig
    {
        public string config;

        public LaunchConfig() { }
    }
}
