/*
 * Static helpers that turn the backend's download information into host request objects, convert
 * its network credential into the host's credential type, and detect an older installed version of
 * the product that blocks the adapter from starting.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using MBLog;
using Torritix.Asimov.Update.Custom;
using Torritix.Asimov.Update;
using Microsoft.Win32;
using utilities;

namespace PrisaRix
{
    public class UpdateHelper
    {
        private const string LEGACY_PRISARIX_DISPLAY_NAME = "PrisaRix";
        /// <summary>
        /// Installed versions at or above this one do not count as legacy.
        /// </summary>
        private const string BradburyDUVersion = "3.0.0";

        /// <summary>
        /// Returns null for a null or empty resource list. Otherwise it creates one request item
        /// per resource, with no hash or metadata, and every item shares the same converted
        /// credential.
        /// </summary>
        public static RequestInfo ExtractRequestInfo(DownloadInfo info)
        {
            if (null == info || null == info.listResources || info.listResources.Count() == 0)
            {
                return null;
            }

            List<RequestItemInfo> requests = new List<RequestItemInfo>();
            foreach (var rst in info.listResources)
            {
                RequestItemInfo r = new RequestItemInfo(new Uri(rst.resourceLocation), rst.absolutePath, ConvertToWebCredential(info.credentials), null, null);
                requests.Add(r);
            }
            return new RequestInfo(requests.AsReadOnly(), UpdateHelper.ConvertToWebCredential(info.credentials));
        }

        public static WebCredential ConvertToWebCredential(NetworkCredential netCredential)
        {
            WebCredential wc = null;
            // A credential is produced only when both the user name and the password are
            // non-empty; otherwise the result is null.
            if (!string.IsNullOrEmpty(netCredential?.UserName) && !string.IsNullOrEmpty(netCredential?.Password))
            {
                wc = new WebCredential(netCredential.UserName, netCredential.Password);
            }
            return wc;
        }

        /// <summary>
        /// Looks up the install in the 32-bit registry view. An install with a version below 3.0.0
        /// counts as legacy. For example, 2.5.1 is legacy, and 3.0.0 or 3.1 are not. An install
        /// with no version, or with a version that cannot be parsed, is still treated as legacy.
        /// </summary>
        public static bool HasLegacyPrisaRixInstalled()
        {
            string version = null;

            // Use reg32 value
            bool hasLegacyPrisaRix = ProgramInfo.IsAppInstalled(LEGACY_PRISARIX_DISPLAY_NAME, out version, RegistryView.Registry32);
            if (!string.IsNullOrEmpty(version) && hasLegacyPrisaRix)
            {
                try
                {
                    var BradburyDUVer = new Version(BradburyDUVersion);
                    var PrisaRixVersion = new Version(version);
                    if (BradburyDUVer.CompareTo(PrisaRixVersion) <= 0)
                        hasLegacyPrisaRix = false;
                }
                catch (Exception e) { Utils.Log.Error("HasLegacyPrisaRixInstalled() Error: " + e); }
            }
            return hasLegacyPrisaRix;
        }

    }
}
