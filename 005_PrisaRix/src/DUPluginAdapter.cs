/*
 * Adapts a backend update plugin to the host's IUpdatePlugin lifecycle, and each host call runs on
 * a worker via Task.Run. The host is expected to call InitializeAsync, then GetManifestInfoAsync,
 * then GetFileInfoAsync, then UpdateAsync, and finally CleanupAsync. The _downloadInfo field
 * carries the backend's resource list from one step to the next, and each later step matches the
 * host's per-file responses against it by absolute path. The backend's check and install results
 * are converted into host RequestInfo and UpdateInfo objects, and each of these steps returns null
 * when it has nothing to act on. Cleanup releases the backend and resets the initialized flag and
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MBLog;
using Torritix.Asimov;
using Torritix.Asimov.Update;
using Torritix.Asimov.Update.Custom;
using Microsoft.Win32;
using Excal;
using utilities;

namespace PrisaRix
{
    /// <summary>
    /// Also implements IProgress so that it can log the host's request progress itself.
    /// </summary>
    class DUPluginAdapter : IUpdatePlugin, IProgress<RequestProgressInfo>
    {
        #region public
        /// <summary>
        /// Display name
        /// </summary>
        public string DisplayName
        {
            get { return "SupportAssist OS Recovery Tools"; }
        }

        /// <summary>
        /// Unique ID
        /// </summary>
        public Guid UniqueID
        {
            // Guid.Empty until initialization succeeds; a fresh value is generated on each
            // successful initialization and cleared again by Cleanup.
            get { return _guid; }
        }

        /// <summary>
        /// Initialize(canceled)
        /// </summary>
        public Task<bool> InitializeAsync(IUpdatePluginContext host, CancellationToken cancellationToken)
        {
            return Task.Run<bool>(() =>
           {
               // Once initialized, later calls return true without creating another backend or
               // subscribing to StateChanged again.
               if (_initialized) { return true; }
               MBLog.Logger.SetLogRelativePath("plugin/plugin.log");

               // The legacy-install check comes first, so an older install blocks initialization
               // even when the host is valid.
               if (UpdateHelper.HasLegacyPrisaRixInstalled())
               {
                   Utils.Log.Error("Found legacy prisarix, DCU plugin will exit!");
                   return false;
               }

               if ((null == host) || string.IsNullOrEmpty(host.DownloadPath))
               {
                   Utils.Log.Error("Host or download path is empty.");
                   return false;
               }
               _plugin = new DUPlugin();
               _initialized = _plugin.Initialize(host.DownloadPath);
               if (!_initialized)
               {
                   // Releases the backend that failed to initialize, so _plugin is null and the ID
                   // is empty afterwards.
                   Cleanup();
                   Utils.Log.Error("[DUPluginAdapter]Plugin initialize failed.");
                   return false;
               }
               _guid = Guid.NewGuid();
               // Subscribed only after the backend initializes, and used only for logging each
               // file's download state.
               host.StateChanged += new StateChangedEventHandler(StatusChangedEventHandler);
               return _initialized;
           });
        }

        /// <summary>
        /// 1. Get manifest(canceled)
        /// 2. Check update with manifest + local manifest
        /// </summary>
        public Task<RequestInfo> GetManifestInfoAsync(IProgress<RequestProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                RequestInfo requestInfo = null;
                if (!_initialized || (null == _plugin))
                {
                    Utils.Log.Error("[DUPluginAdapter]Plugin is not initailized.");
                    return requestInfo;
                }
                progress = this;

                // call backline to do update check
                DownloadInfo downloadInfo = _plugin.PreUpdateCheck();
                // This list becomes the baseline that GetFileInfoAsync matches responses against;
                // if it is null, the later steps return null.
                _downloadInfo = downloadInfo;
                // Returns null when the backend reports no resources. These requests carry no hash
                // or metadata, unlike the ones built in CreatReqinfoFromDowloadInfo.
                RequestInfo reqInfo = UpdateHelper.ExtractRequestInfo(downloadInfo);
                return reqInfo;
            });
        }

        /// <summary>
        /// 1. Download update(canceled)
        /// 2. Check update with local file
        /// </summary>
        public Task<RequestInfo> GetFileInfoAsync(ResponseInfo manifestInfo, IProgress<RequestProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                return DoUpdateCheckAdapter(manifestInfo, progress, cancellationToken);
            });
        }

        /// <summary>
        /// Splits the host's download responses into completed and failed resources, passes both to
        /// the backend's check, and turns its answer into the next RequestInfo. It returns null
        /// when not initialized, when GetManifestInfoAsync has not stored a list, or when the
        /// response list is null.
        /// </summary>
        protected RequestInfo DoUpdateCheckAdapter(ResponseInfo manifestInfo, IProgress<RequestProgressInfo> progress, CancellationToken cancellationToke)
        {
            RequestInfo requestInfo = null;
            DownloadInfo filesSuccessful = null;
            DownloadInfo filesFailed = null;

            MBLog.Logger.Info("Enter DoUpdateCheckAdapter");
            if (!_initialized || (null == _plugin) || (null == _downloadInfo))
            {
                MBLog.Logger.Error("GetFileINfoAsync error, initilized: " + _initialized.ToString());
                return null;
            }

            // based on the the resource info from manifest, check whether the file has been downloaded
            if ((_downloadInfo?.listResources == null) || (manifestInfo?.ResponseItemList == null)) { return null; }

            // if file info empty, means that either file not downloaded, or fileInfo is null
            CreateDownloadInfoFromRsp(manifestInfo, out filesSuccessful, out filesFailed);

            // Both lists can be empty; the backend still receives them.
            if ((filesSuccessful != null) || (filesFailed != null))
            {
                // Backline will check both files silent
                _downloadInfo = _plugin.DoUpdateCheck(filesSuccessful, filesFailed);
                // Create request info
                requestInfo = CreatReqinfoFromDowloadInfo(_downloadInfo);
            }
            else { _downloadInfo = null; }

            return requestInfo;
        }

        /// <summary>
        /// Matches each response to a baseline resource by path, ignoring case, and puts it in the
        /// completed or failed list. Responses with no match are dropped. For example, with
        /// baseline A and B and responses A Completed, B Failed and C Completed, the completed list
        /// holds A, the failed list holds B, and C is ignored. It returns true whenever the
        /// response list exists, even if nothing matched.
        /// </summary>
        protected bool CreateDownloadInfoFromRsp(ResponseInfo rspInfo, out DownloadInfo filesSuccessful, out DownloadInfo filesFailed)
        {
            bool process = false;
            filesSuccessful = null;
            filesFailed = null;
            MBLog.Logger.Info("CreateDownloadInfoFromRsp()");
            if (rspInfo?.ResponseItemList != null)
            {
                filesSuccessful = new DownloadInfo();
                filesSuccessful.listResources = new List<ResourceInfo>();

                filesFailed = new DownloadInfo();
                filesFailed.listResources = new List<ResourceInfo>();

                // Prepare downloadinfo
                foreach (var item in (rspInfo?.ResponseItemList))
                {
                    // Find returns the first match, so a duplicate path in the baseline is only
                    // ever represented once.
                    ResourceInfo info = _downloadInfo?.listResources?.Find(e => String.Equals(item.FilePathName, e.absolutePath, StringComparison.OrdinalIgnoreCase));
                    if (info != null)
                    {
                        if (item.State == ResponseState.Completed)
                        {
                            // Successful files
                            filesSuccessful.listResources.Add(info);
                        }
                        else
                        {
                            // Failed files
                            filesFailed.listResources.Add(info);
                        }
                    }
                }
                process = true;
            }
            return process;
        }

        /// <summary>
        /// Builds one request item per resource, with a shared credential and shared metadata. It
        /// also stores the given info as the new baseline, including null.
        /// </summary>
        protected RequestInfo CreatReqinfoFromDowloadInfo(DownloadInfo downloadInfo)
        {
            MBLog.Logger.Info("CreatReqinfoFromDowloadInfo");
            this._downloadInfo = downloadInfo;
            if ((null == downloadInfo) || (null == downloadInfo.listResources))
            {
                MBLog.Logger.Info("Download info is null");
                return null;
            }

            var webCredential = UpdateHelper.ConvertToWebCredential(downloadInfo.credentials);
            var metadata = this.CreateRequestMetadata(downloadInfo);
            Hash resourceHash = null;
            List<RequestItemInfo> requests = new List<RequestItemInfo>();
            foreach (var info in downloadInfo.listResources)
            {
                // A malformed resourceLocation makes the Uri constructor throw, which faults the
                // task returned to the host.
                Uri uri = new Uri(info.resourceLocation);
                // Reset for each item so a hash from an earlier resource is never reused.
                resourceHash = null;
                // The signature is the file's hex MD5 digest. An empty or unconvertible value leaves
                // the hash null, so that item is requested without a hash check.
                if (!string.IsNullOrEmpty(info.signature))
                {
                    var inArray = Utils.HexStrToByte(info.signature);
                    if (inArray != null)
                    {
                        resourceHash = new Hash(HashAlgorithmName.MD5, inArray);
                    }
                }
                var item = new RequestItemInfo(uri, info.absolutePath, webCredential, resourceHash, metadata);
                requests.Add(item);
            }
            RequestInfo requestInfo = new RequestInfo(requests.AsReadOnly(), webCredential);
            return requestInfo;
        }

        /// <summary>
        /// Create request metadata
        /// </summary>
        /// <param name="downloadInfo">backend Plugin DownloadInfo</param>
        /// <returns>component request metadata</returns>
        private ComponentRequestMetadata CreateRequestMetadata(DownloadInfo downloadInfo)
        {
            // Defaults when the options lack these keys: no version, and a release date of one day
            // before now.
            Version version = null;
            DateTime date = DateTime.Now.AddDays(-1);

            if ((null != downloadInfo) && (null != downloadInfo.options) && (downloadInfo.options.Count > 0))
            {
                if (downloadInfo.options.ContainsKey("sos.release.version"))
                {
                    var vstr = downloadInfo.options["sos.release.version"];
                    if (!string.IsNullOrEmpty(vstr))
                    {
                        // On a parse failure TryParse sets version to null.
                        Version.TryParse(vstr, out version);
                    }
                }

                if (downloadInfo.options.ContainsKey("sos.release.date"))
                {
                    var dStr = downloadInfo.options["sos.release.date"];
                    if (!string.IsNullOrEmpty(dStr))
                    {
                        // On a parse failure TryParse overwrites date with DateTime.MinValue, so
                        // an unreadable date string gives MinValue rather than the one-day-old
                        // default.
                        DateTime.TryParse(dStr, out date);
                    }
                }
            }

            // The application name fills both name arguments, and all items of the request share
            // this one metadata object.
            var metadata = new ComponentRequestMetadata(null, date, version, downloadInfo.applicationName, 188743680L, ComponentType.Application, Category.Application, Criticality.Critical, downloadInfo.applicationName, null);
            return metadata;
        }

        /// <summary>
        /// Initiate update(canceled)
        /// </summary>
        public Task<UpdateInfo> UpdateAsync(ResponseInfo fileInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => { return InitUpdateAdapter(fileInfo, progress, cancellationToken); });
        }

        /// <summary>
        /// Installs only if every baseline resource is reported as completed. Otherwise, or if
        /// initialization, the baseline or the responses are missing, it returns null without
        /// calling the backend.
        /// </summary>
        protected UpdateInfo InitUpdateAdapter(ResponseInfo fileInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            DownloadInfo installInfoOk, installInfoFailed;
            UpdateInfo updateInfo = null;

            MBLog.Logger.Info("Enter InitUpdateAdapter()");

            if (!_initialized || null == _downloadInfo)
            {
                MBLog.Logger.Error("UpdateAsync() error, initialized: " + _initialized.ToString());
                return null;
            }

            // A null fileInfo or a null list makes the expression null, which is not true, so it
            // is treated the same as an empty list.
            if (true != fileInfo?.ResponseItemList?.Any())
            {
                MBLog.Logger.Error("UpdateAsync() error, Response null");
                return null;
            }

            if (CreateDownloadInfoFromRsp(fileInfo, out installInfoOk, out installInfoFailed))
            {
                var filesEqual = false;
                // Check whether the resource list has been changed? (Which also indicates the updated resource list).
                if (installInfoOk?.listResources != null)
                {
                    filesEqual = true;
                    // For example, with baseline A and B but only A completed, B is not found,
                    // filesEqual turns false, and nothing is installed. A completed list cannot
                    // hold extra paths, since only baseline matches are collected.
                    foreach (var info in _downloadInfo.listResources)
                    {
                        if (!installInfoOk.listResources.Exists(e => String.Equals(e.absolutePath, info.absolutePath, StringComparison.OrdinalIgnoreCase)))
                        {
                            filesEqual = false;
                            break;
                        }
                    }
                }

                // Not modified
                if (filesEqual)
                {
                    // The failed-resource argument is always null here, because this point is
                    // reached only when nothing is missing.
                    UpdateResult updateResult = _plugin.InitiateUpdate(installInfoOk, null);
                    updateInfo = ExtractUpdateInfo(updateResult);
                }
            }

            return updateInfo;
        }

        /// <summary>
        /// Returns null when there are no install results. A result whose conversion throws is
        /// logged and skipped, while the remaining results are still reported.
        /// </summary>
        protected UpdateInfo ExtractUpdateInfo(UpdateResult upRst)
        {
            UpdateInfo updateInfo = null;
            if (upRst != null)
            {
                if (true == upRst.installResults?.Any())
                {
                    List<UpdateItemInfo> upList = new List<UpdateItemInfo>();
                    foreach (var ir in upRst.installResults)
                    {
                        try
                        {
                            UpdateState us = ConvertInstallResult(ir.status);
                            Version version = null;
                            // Use the app's version, falling back to the manifest version
                            if (!Version.TryParse(ir.version, out version))
                            {
                                // Version fallback order is the result's own version, then the
                                // stored sos.release.version option, then 0.0. For example, "abc"
                                // with an option of "2.1" gives 2.1. If the options are null, this
                                // throws and the item is skipped by the catch.
                                if (!_downloadInfo.options.ContainsKey("sos.release.version") || !Version.TryParse(_downloadInfo.options["sos.release.version"], out version))
                                {
                                    version = new Version();
                                }
                            }
                            UpdateItemInfo uinfo = new UpdateItemInfo(_guid, us, ir.appName, version, ir.status, ir.logPath);
                            upList.Add(uinfo);
                        }
                        catch (Exception e) { MBLog.Logger.Error("Convert Update result error:" + e); }
                    }
                    updateInfo = new UpdateInfo(upRst.shouldRestartSystem, upList.AsReadOnly());
                }
            }
            return updateInfo;
        }

        /// <summary>
        /// The match is exact and case-sensitive, so only "SUCCESS" maps to Completed and "Cancel"
        /// to Canceled; anything else, "success" included, is Failed.
        /// </summary>
        protected UpdateState ConvertInstallResult(string rst)
        {
            UpdateState us = UpdateState.Failed;
            switch (rst)
            {
                case "SUCCESS":
                    us = UpdateState.Completed;
                    break;
                case "Cancel":
                    us = UpdateState.Canceled;
                    break;
                case "Fail":
                default:
                    us = UpdateState.Failed;
                    break;
                
            }
            return us;
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        public Task CleanupAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
           {
               Cleanup();
           });
        }

        /// <summary>
        /// Only logs the progress; it never changes state.
        /// </summary>
        public void Report(RequestProgressInfo value)
        {
            if(null == value) { return; }
            Utils.Log.Debug(string.Format("Request ID:{0}, current index:{1}, total:{2}",
                value.RequestItemInfo.UniqueID, value.Current, value.Total));
        }

        #endregion

        #region private
        /// <summary>
        /// Shared by a failed initialization and by CleanupAsync. After it runs, a new
        /// InitializeAsync is needed before any other step can succeed.
        /// </summary>
        private void Cleanup()
        {
            _guid = Guid.Empty;
            _initialized = false;
            if (null != _plugin)
            {
                _plugin.Cleanup();
                _plugin = null;
            }
        }

        private void StatusChangedEventHandler(object sender, StateChangedEventArgs e)
        {
            // Events without a file path are ignored.
            if (null == e.ResponseItemInfo || string.IsNullOrEmpty(e.ResponseItemInfo.FilePathName))
            {
                return;
            }
            Utils.Log.Debug(String.Format("Download file:{0}, status: {1}, ID:{2}",
                e.ResponseItemInfo.FilePathName, e.ResponseItemInfo.State, e.ResponseItemInfo.UniqueID));
        }

        private IDUPlugin _plugin;
        private bool _initialized = false;
        private Guid _guid = Guid.Empty;
        /// <summary>
        /// The resource list from the last backend check, set by GetManifestInfoAsync and replaced
        /// by GetFileInfoAsync.
        /// </summary>
        private DownloadInfo _downloadInfo = null;
        #endregion
    }
}
