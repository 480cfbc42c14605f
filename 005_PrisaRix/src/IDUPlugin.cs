using utilities;

using Excal;

namespace PrisaRix
{
    public enum DUPluginError
    {
        /// <summary>
        /// These numeric values may be passed across the plugin boundary, so do not renumber them.
        /// </summary>
        ERR_SIGNATURE_MISMATCH = 0,
        ERR_NETWORK_DOWN = 1,
        ERR_AUTHENTICATION_FAILURE = 2,
        ERR_DOWNLOADS = 3,
        ERR_UNKNOWN = 4,
    }
    /// <summary>
    /// Contract between the updater core and a plugin. The core calls Initialize first and Cleanup
    /// last, and waits for each update call to return before making another.
    /// </summary>
    public interface IDUPlugin
    {
        /// <summary>
        /// Initialize operaitons for this plugin.
        /// This method will be called only once during the whole lifetime of this plugin.
        /// </summary>
        /// <param name="downloadDir">IN -- Download directory to store downloaded resources.</param>
        /// <returns>FALSE in case of exceptions that's difficult to handle by plugin itself.
        /// DUP will cleanup everything when this happens.</returns>
        bool Initialize(string downloadDir);

        /// <summary>
        /// Before update check, the core will call this API to verify the
        /// manifest files to determine the server enabled or not.
        /// </summary>
        DownloadInfo PreUpdateCheck();

        /// <summary>
        /// Method to do update check. You may find a list of manifests
        /// that need to be downloaded. DUP will call RefreshDownloadList()
        /// to verify signatures and will call this method again for update checking.
        ///
        /// Note: All watchdogs for DUP should be disabled before calling this API. The core
        /// will not call again before this call returns.
        /// </summary>
        /// <param name="manifestsSuccessful">manifests that are verified by public key.</param>
        /// <param name="manifestsFailed">manifests that are failed for verification.</param>
        /// <returns>none-NULL -- need to download new packages, except for log files that for logging
        ///          and integrity verification purpose.
        ///          NULL -- check is fully completed, plugin has finished retrieving the catalog(s)
        /// </returns>
        DownloadInfo DoUpdateCheck(DownloadInfo manifestsSuccessful,
                     DownloadInfo manifestsFailed);

        /// <summary>
        /// Initiate updates. Core will call this API to ask for the plugin
        /// to do real updates according to specified packages. All packages
        /// are signed by plugin itself instead of DUP.
        ///
        /// Note: The core will need to disable the watchdogs before calling this API.The core
        /// will not call again before this call returns.
        /// </summary>
        /// <param name="packages"> Downloaded packages, should NOT be NULL. DUP will only pass in the packages
        ///          that are verified by signatures.
        ///           </param>
        /// <returns>NULL: plugin wants to reboot the system. Not NULL: plugin will return
        /// the installation result of requested updates.
        /// Note: Core program is responsible for cleaning up those temp files
        /// in case of fatal error happens, in which we may call OnError() multiple
        /// times and cause a deadlock situation.
        ///     </returns>
        UpdateResult InitiateUpdate(DownloadInfo packages, LaunchConfig cfg);

        /// <summary>
        /// This will be called when general error happens.
        /// </summary>
        /// <param name="error">Error code. Can be ::DUPluginError</param>
        /// <param name="packages">Applications which triggers this failure. Could be NULL</param>
        void OnError(DUPluginError error, DownloadInfo packages);

        /// <summary>
        /// Set the Download server URL, got from platform
        /// <param name="url">IN -- Download url.</param>
        /// </summary>
        void SetDownloadServerURL(string url);

        /// <summary>
        /// Get the Download server URL, for throttling
        /// returns Download url, NULL if not set
        /// </summary>
        string GetDownloadServerURL();


        /// <summary>
        /// Construct new ::DownloadInfo object to present the input list's update
        /// information. Returned object can be determined by parser and add other
        /// additional resource information. DUP will only check the resource's signature,
        /// those in the subsidaries will be ignored if the FilePath or ResourceLocation
        /// is not defined in ::ResourceInfo list.
        ///
        /// </summary>
        /// <param name="packages">should NOT be NULL. Packages to be processed.
        ///     </param>
        /// <returns>NULL: All manifests are processed.
        /// Not NULL: packages need resource information for downloading or verification.
        ///     </returns>
        DownloadInfo RefreshDownloadList(DownloadInfo packages);

        /// <summary>
        /// Cleanup all internal states of this plugin, release al the
        /// resources acquired during its lifetime.
        /// </summary>
        void Cleanup();
    }
}
