/*
 * Implements the IDUPlugin contract that an update host drives in order: Initialize, then
 * PreUpdateCheck to list the manifest files to fetch, DoUpdateCheck to turn the fetched manifests
 * into package downloads, RefreshDownloadList to skip files already cached, and InitiateUpdate to
 * run Deployer.exe over the download folder and report its results. DoUpdateCheck tries the
 * current manifest set first and the "previous" set second, and compares backend versions with the
 * SOS version found on this machine. A one-shot timer rebuilds the local partition manifests under
 * _mutex and sets _genManifestInProgress, and DoUpdateCheck checks that flag. Instance fields
 * carry results from DoUpdateCheck into later calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;

using DorviNor;
using PrisaRix;

using Microsoft.Win32;

using MBLog;

using xmlhelper;
using static xmlhelper.Backend;
using static xmlhelper.Common;
using xmlhelper.Result;

using utilities;

namespace PrisaRix
{
    /// <summary>
    /// The DUPlugin implements the interface specification of Native IDUPlugin
    /// to support PrisaRix Applications to initiate update on.
    /// </summary>
    public class DUPlugin : IDUPlugin
    {
        /// <summary>
        /// Starting value of the deployer exit code in InitiateUpdate. It remains unchanged when no
        /// process ran, and it is only logged.
        /// </summary>
        private const int INVALID_EXITCODE = -123456;
        /// <summary>
        /// Default root passed to Initialize, which appends \SARemediation\DownloadFiles\ to
        /// whatever root it receives to form the working folder.
        /// </summary>
        private const string Temp_Update_Root_Folder = @"C:\temp\PrisaRix\downloads";
        /// <summary>
        /// Static and assigned only by Initialize. Every later step builds local paths from it, so
        /// Initialize must run before PreUpdateCheck, DoUpdateCheck or InitiateUpdate. Its
        /// "previous" subfolder holds the fallback manifest set.
        /// </summary>
        private static string _downloadFilesBaseDir;
        private const string Deployer_Program_Name = "Deployer.exe";

        /// <summary>
        /// Display name and placeholder text put into synthetic InstallResult entries when no
        /// deployer result can be reported per application.
        /// </summary>
        private const string SOS_Installer_DisplayName = "Service OS Installer";
        private const string MeaninglessString = "Unknown";

        /// <summary>
        /// Relative path handed to MBLog.Logger in Initialize, so plugin logging goes to its own
        /// file.
        /// </summary>
        public const string LogRelativeDir = @"plugin/plugin.log";
        /// <summary>
        /// Mount points for the SOS and ESP partitions. RetrieveSOSVer and ensureDelNode mount each
        /// partition here, then unmount it when they are done.
        /// </summary>
        private static readonly string SosMP = Path.Combine(MainOSContents.ExcaliburDataFolder, @"plugin\sos\dellsupport");
        private static readonly string ESPMP = Path.Combine(MainOSContents.ExcaliburDataFolder, @"plugin\sos\esp");
        /// <summary>
        /// Lower-case prefix that an ESP delete-node target must start with, after it is
        /// lower-cased, before ensureDelNode keeps it.
        /// </summary>
        private const string SOSDirInESP = "efi\\torritix\\sos";
        /// <summary>
        /// Set by DoUpdateCheck through IsSilentUpdateAgent. It is later read by
        /// RefreshDownloadList for the options dictionary and by IsOnlyBackgroundApp, so it
        /// reflects the most recent update check.
        /// </summary>
        private bool _isSilentUpdateAgent;

        /// <summary>
        /// Registry key prefixes, under HKLM, that ensureDelNode lets a Windows delete node target.
        /// A node whose key starts with neither prefix is dropped.
        /// </summary>
        private const string AgentKeyPath = @"SOFTWARE\TORRITIX\SARemediation";
        private const string PluginKeyPath = @"SOFTWARE\Wow6432Node\TORRITIX\SARemediation";
        /// <summary>
        /// Cache filled by GetCredentials on the first successful decrypt. It stays null after a
        /// failure, so the next call tries the lookup again.
        /// </summary>
        private NetworkCredential Credentials;

       
        /// <summary>
        /// interval time(in milliseconds) for SuSAUpdateManager to scan supported windows features
        /// </summary>
        private const int _manifestscaninterval = 20 * 60 * 1000;
        /// <summary>
        /// Age in days at which isPartLocalManExpired treats a local partition manifest as stale.
        /// </summary>
        private const int _intervalDay = 7;

        /// <summary>
        /// interval time(in minutes) for DUPlugin to run telemetryutility, 
        /// dafault is 3 * 24 * 60 = 4320 minutes
        /// </summary>
        private int _telemetryinterval = 3 * 24 * 60;

        /// <summary>
        /// Set while the manifest timer or a user-session deployer run holds _mutex. The timer
        /// handler returns early when it is set, and DoUpdateCheck returns null, or drops local
        /// parsing, when it is set.
        /// </summary>
        private static bool _genManifestInProgress = false;
        /// <summary>
        /// Lock shared by the manifest timer, local manifest parsing in DoUpdateCheck and the
        /// user-session deployer launch, so that these three never run at the same time.
        /// </summary>
        private static object _mutex = new object();

        /// <summary>
        /// Timer to trigger manifest generation to be initiated from the plugin
        /// </summary>
        private static System.Timers.Timer _manifestTimer = null;
        
        /// <summary>
        /// Timer to trigger telemetry utility integration into plugin 
        /// </summary>
        private static System.Timers.Timer _telemetryTimer = null;
        /// <summary>
        /// Number of checks IsUpdateReady may turn down because of missing local manifests before
        /// it lets the update check go ahead anyway.
        /// </summary>
        private const int _maxReqCount = 3;

        /// <summary>
        /// Threshold in CheckDownloadFailCount. Failed manifest downloads are counted up to this
        /// value before one failure report is written.
        /// </summary>
        private const int MaxDownloadFailCount = 3;

        /// <summary>
        /// Name and version of the assembly that called Initialize. TelemetryScanTimerElapsed
        /// passes them as the first two telemetry arguments.
        /// </summary>
        private static string _name = "";
        private static string _version = "";

        /// <summary>
        /// Version parsed from the last SOS manifest in DoUpdateCheck. InitiateUpdate reports it in
        /// a FAIL_LACK_FILE result, or the placeholder text when it is null or empty.
        /// </summary>
        private string _downloadedVersion = null;

        /// <summary>
        /// Result of UpdateChecker.isSupported from Initialize. When it is false, PreUpdateCheck
        /// returns null and the agent is uninstalled.
        /// </summary>
        private bool isSupported;

        /// <summary>
        /// Limit on installs of an identical manifest pair. DoUpdateCheck stops offering files at
        /// this attempt count, and CheckForTooManyUpdates reports the moment the count reaches it
        /// exactly.
        /// </summary>
        public const int MAX_UPDATES_PER_MANIFEST = 3;

        /// <summary>
        /// Runs once per AppDomain, before the first use of the type, and logs a timestamp marking
        /// when the plugin was loaded.
        /// </summary>
        static DUPlugin()
        {
            Utils.Log.Info(string.Format("DUPlugin():{0}", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
        }


        #region interface implementation
        /// <summary>
        /// Initialize the plugin, and the plugin can be initialized for background checking (periodically)
        /// or foreground checking
        /// </summary>
        /// <param name="downloadDir">the directory to store the plugin manifests and update installer.</param>
        /// <returns>return true if succeed to initialize plugin, return false for any failure.</returns>
        public bool Initialize(string downloadDir = Temp_Update_Root_Folder) 
        {
            // Attaches a debugger only when UpdaterUtils.ShouldPluginAttachToDebugger returns
            // true. This is done first so that the rest of Initialize can be stepped through.
            ExcalDebugSwitcher.AttachToDebugger(UpdaterUtils.ShouldPluginAttachToDebugger());

            Utils.Log.TraceFunctionCall();
            MBLog.Logger.SetLogRelativePath(LogRelativeDir, null);
            utilities.Utils.Log.Info(string.Format("Current Version of {0} is {1}.", 
                Assembly.GetExecutingAssembly().ManifestModule.Name, Assembly.GetExecutingAssembly().GetName().Version));

            // One-shot timer: with AutoReset false it fires once, 20 minutes after Initialize
            // (20*60*1000 = 1,200,000 ms). Nothing in this class starts it again, so the local
            // manifest scan runs once per Initialize call.
            _manifestTimer = new System.Timers.Timer(_manifestscaninterval);
            _manifestTimer.Elapsed += onManifestScanTimerElapsed;
            _manifestTimer.AutoReset = false;
            _manifestTimer.Start();

            // Debug registry override in minutes. Zero, a negative value or a missing value keeps
            // the default of 4320 minutes.
            int telemetryIntervalTemp = ExcalDebugSwitcher.getKeyAsInt(@"SOFTWARE\TORRITIX\SARemediation\Plugin\Debug", "TelemetryUtilityInterval", 0);
            if (0 < telemetryIntervalTemp)
            {
                _telemetryinterval = telemetryIntervalTemp;
            }
            Utils.Log.Info(string.Format("DUPlugin Telemetry TelemetryInverval {0}", _telemetryinterval));

            // GetCallingAssembly returns the assembly whose code called Initialize, so these
            // values identify the caller rather than this plugin.
            AssemblyName name = Assembly.GetCallingAssembly().GetName();
            _name = name.Name;
            _version = name.Version.ToString();
            Utils.Log.Info(string.Format("DUPlugin name:{0} version:{1}", _name, _version));

            // Converts minutes to milliseconds: the default 4320 gives 259,200,000 ms, which is
            // three days. The int product stays in range only for overrides up to 35791 minutes.
            // AutoReset true makes the launch repeat at that interval.
            _telemetryTimer = new System.Timers.Timer(_telemetryinterval * 60 * 1000);
            _telemetryTimer.Elapsed += TelemetryScanTimerElapsed;
            _telemetryTimer.AutoReset = true;
            _telemetryTimer.Enabled = true;

            // Runs on its own thread so that Initialize is not held up by the optional one-minute
            // delay in TelemetryDelayStart.
            Thread telemetryDelayRun = new Thread(TelemetryDelayStart);
            telemetryDelayRun.Start();

            // The raw platform ID from SMBIOS is passed through UpdaterUtils.getPlatformID, and
            // the result is stored in the static ManifestConfig.PlatformID for later manifest
            // handling.
            string platformID = SMbios_utils.getPlatformID();
            ManifestConfig.PlatformID = UpdaterUtils.getPlatformID(platformID);

            // With the default root this yields
            // C:\temp\PrisaRix\downloads\SARemediation\DownloadFiles\ after UnifyFileFullName. All
            // manifest and package paths compared later must be built from this same string.
            _downloadFilesBaseDir = Utils.UnifyFileFullName(downloadDir + @"\SARemediation\DownloadFiles\");
            isSupported = UpdateChecker.isSupported();
            Utils.Log.Info("DUPlugin Initialize() isSupported:" + isSupported + ", platformID:" + platformID
                + ", baseDir:" +_downloadFilesBaseDir);
            // The uninstall runs on a separate thread. Initialize still applies settings and
            // starts the WIM health helper, and returns false so the host knows the plugin is not
            // supported.
            if (!isSupported)
            {
                Utils.Log.Info("BIOS don't support SOS. Remove Agent");
                StartUninstallAgent();
            }

            // Both calls are repeated at the end of every InitiateUpdate, so the settings are
            // reapplied after each deploy.
            ApplySystemSettings();
            CheckAgentServiceSetting();

            // PreUpdateCheck declines to run while this helper reports work in progress.
            // InitiateUpdate and OnError switch its checks off and back on around a deploy.
            WimHealthHelper.GetInstance().Start();

            return isSupported;
        }

        private void TelemetryDelayStart()
        {
            // When telemetry posting is disabled, deletes the pending report files that
            // CheckDownloadFailCount and CheckForTooManyUpdates write, so old reports are not sent
            // later.
            if (Utils.ShouldDisableTelemetryPosting())
            {
                Txt_Utils.DeleteTxt(MainOSContents.LocalMultiUpdateTxt);
                Txt_Utils.DeleteTxt(MainOSContents.LocalUpdateFailedTxt);
            }

            int telemetryUtilityDelayTemp = ExcalDebugSwitcher.getKeyAsInt(@"SOFTWARE\TORRITIX\SARemediation\Plugin\Debug", "TelemetryUtilityDelay", 0);
            // Only the value 1 causes a delay: 1 * 60 * 1000 = 60,000 ms, one minute. Any other
            // value starts the telemetry timer without waiting.
            if (1 == telemetryUtilityDelayTemp)
            {
                Utils.Log.Info(string.Format("DUPlugin Telemetry TelemetryUtilityDelay {0} mins", telemetryUtilityDelayTemp));
                Thread.Sleep(telemetryUtilityDelayTemp * 60 * 1000);
            }
            _telemetryTimer.Start();
        }

        /// <summary>
        /// Returns true when the file is missing, when it is larger than 500,000 bytes (it is
        /// deleted first), or when its last write time is at least _intervalDay whole days away
        /// from now in either direction. Example: written 8 days ago gives 8, so it has expired;
        /// written 6 days 23 hours ago gives 6, so it is kept.
        /// </summary>
        static private bool isPartLocalManExpired(string fileName)
        {
            bool isExpired = false;
            if (File.Exists(fileName))
            {
                DateTime currDate = DateTime.Now;
                DateTime lastModifiedDate;

                FileInfo file = new FileInfo(fileName);
                long fileLen = file.Length;
                // The size check comes before the age check. An oversized file is reported as
                // expired even if deleting it fails, so the caller rescans and replaces it.
                if (500000L < fileLen)
                {
                    Utils.Log.Fatal("isPartLocalManExpired Local manifest is too big, might be corrupted! File:" + fileName
                        + ", length:" + fileLen);
                    try
                    {
                        file.Delete();
                        Utils.Log.Info("isPartLocalManExpired Corrupted local manifest was removed. File:" + fileName
                            + ", length:" + fileLen);
                    }
                    catch (Exception e)
                    {
                        Utils.Log.Error("isPartLocalManExpired Failed to remove corrupted local manifest! File:" + fileName
                            + ", length:" + fileLen + ", Exception:" + e);
                    }
                    isExpired = true;
                }
                else
                {
                    lastModifiedDate = file.LastWriteTime;
                    // TimeSpan.Days truncates toward zero, and Math.Abs also expires a timestamp
                    // that lies 7 or more days in the future, for example after the clock was set
                    // back.
                    int diffDays = (new TimeSpan(currDate.Ticks - lastModifiedDate.Ticks)).Days;
                    Utils.Log.Debug("isPartLocalManExpired fileName:" + fileName + ", DataMofidy days: " + diffDays);
                    if (Math.Abs(diffDays) >= _intervalDay)
                    {
                        isExpired = true;
                    }
                }
            }
            else
            {
                isExpired = true;
            }

            Utils.Log.Info(fileName + " to be update: " + isExpired);
            return isExpired;
        }
       
        /// <summary>
        /// Returns true when every manifest listed in xmlhelper.Local.Manifests exists on disk.
        /// Otherwise it raises a stored counter and returns false until that counter has reached
        /// _maxReqCount; after that it returns true so the check runs anyway. Example: stored
        /// counts 0, 1, 2 give false and store 1, 2, 3; the next call reads 3 and returns true. Any
        /// exception gives false.
        /// </summary>
        private bool IsUpdateReady()
        {
            bool ret = true;
            Utils.Log.Debug("CheckInitUpdateCheck() check local manifest files");
            try
            {
                foreach (xmlhelper.Local.ManifestConfig m in xmlhelper.Local.Manifests)
                {
                    if (!File.Exists(m.GetManifestPath()))
                    {
                        ret = false;
                        break;
                    }
                }

                if (!ret)
                {
                    int count = Utils.GetUpdateRequestCount();
                    Utils.Log.Debug("IsUpdateReady count: " + count);
                    if (count < _maxReqCount)
                    {
                        // A negative stored count is treated as 0, so the next value written is 1.
                        count = count < 0 ? 0 : count;
                        Utils.SetUpdateRequestCount(count + 1);
                    }
                    else
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("CheckInitUpdateCheck():" + e);
                return false;
            }

            return ret;
        }

        /// <summary>
        /// Request the latest update information from the backend server.
        /// </summary>
        /// <returns>a list of manifests which need be downloaded from backend.
        /// return null if no update check is needed now.</returns> 
        public DownloadInfo PreUpdateCheck()
        {
            try
            {
                Utils.Log.Info("PreUpdateCheck: enter");

                List<ResourceInfo> resources = new List<ResourceInfo>();
                DownloadInfo manifestsInfo = new DownloadInfo();
                manifestsInfo.listResources = resources;
                manifestsInfo.applicationName = "SupportAssist OS Recovery Tools";
                // GetCredentials may return null when no backend credentials are stored or the
                // password cannot be decrypted; the DownloadInfo then carries null credentials.
                manifestsInfo.credentials = GetCredentials();

                ResourceInfo backendPropertyFileInfo = new ResourceInfo();
                ManifestType mType = ManifestType.CustomAction;
                // The second argument selects the backend name: false for the current set here,
                // true for the "previous" set further down.
                backendPropertyFileInfo.resourceLocation = ManifestConfig.GetBackendManifestName(mType, false);
                backendPropertyFileInfo.absolutePath = ManifestConfig.GetLocalManifestName(mType, _downloadFilesBaseDir);
                resources.Add(backendPropertyFileInfo);

                // The custom action entry above is built before these gates, but each gate returns
                // null, so the host then downloads nothing at all.
                if (!isSupported)
                {
                    Utils.Log.Info("BIOS don't support SOS. PreUpdateCheck exit");
                    return null;
                }

                if (!Utils.IsInUserMode())
                {
                    Utils.Log.Info("PreUpdateCheck: Don't need to check the update when OOBE stage");
                    return null;
                }

                // IsUpdateReady has a side effect: while local manifests are missing it increments
                // the stored request count, so this gate lets at most three checks through before
                // giving up on waiting.
                if (!IsUpdateReady())
                {
                    Utils.Log.Info("PreUpdateCheck: Local manifest File is missed.");
                    return null;
                }

                if (WimHealthHelper.GetInstance().IsInProgress())
                {
                    Utils.Log.Info("PreUpdateCheck: Wim health check is running.");
                    return null;
                }

                // check CPU family first
                {
                    Utils.Log.Info("Platform exclude test preupdatechech");
                    backendPropertyFileInfo = new ResourceInfo();
                    // The overrides file is fetched from the base URL directly and saved beside
                    // the manifests. CheckOverrideFile later finds it by this same local path.
                    backendPropertyFileInfo.resourceLocation = ManifestConfig.BackendBaseURL
                        + @"/" + MainOSContents.PropertyOverrides;
                    backendPropertyFileInfo.absolutePath = Path.Combine(_downloadFilesBaseDir,
                        MainOSContents.PropertyOverrides);
                    resources.Add(backendPropertyFileInfo);
                }
                {
                    mType = ManifestType.SOS;
                    backendPropertyFileInfo = new ResourceInfo();
                    backendPropertyFileInfo.resourceLocation = ManifestConfig.GetBackendManifestName(mType, false);
                    backendPropertyFileInfo.absolutePath = ManifestConfig.GetLocalManifestName(mType, _downloadFilesBaseDir);
                    resources.Add(backendPropertyFileInfo);
                }
                {
                    mType = ManifestType.Windows;
                    backendPropertyFileInfo = new ResourceInfo();
                    backendPropertyFileInfo.resourceLocation = ManifestConfig.GetBackendManifestName(mType, false);
                    backendPropertyFileInfo.absolutePath = ManifestConfig.GetLocalManifestName(mType, _downloadFilesBaseDir);
                    resources.Add(backendPropertyFileInfo);
                }

                //downloaded path for previous
                {
                    // The fallback set mirrors the current one under the "previous" subfolder and
                    // previous backend names. DoUpdateCheck uses it only when the current SOS
                    // manifest does not pass.
                    string previousPath = Path.Combine(_downloadFilesBaseDir, "previous");
                    
                    backendPropertyFileInfo = new ResourceInfo();
                    backendPropertyFileInfo.resourceLocation = ManifestConfig.BackendBaseURL
                        + @"/previous/" + MainOSContents.PropertyOverrides;
                    backendPropertyFileInfo.absolutePath = Path.Combine(previousPath,  
                        MainOSContents.PropertyOverrides);
                    resources.Add(backendPropertyFileInfo);

                    {
                        ManifestType mType2 = ManifestType.SOS;
                        backendPropertyFileInfo = new ResourceInfo();
                        backendPropertyFileInfo.resourceLocation = ManifestConfig.GetBackendManifestName(mType2, true);
                        backendPropertyFileInfo.absolutePath = ManifestConfig.GetLocalManifestName(mType2, previousPath);
                        resources.Add(backendPropertyFileInfo);
                    }
                    {
                        ManifestType mType2 = ManifestType.Windows;
                        backendPropertyFileInfo = new ResourceInfo();
                        backendPropertyFileInfo.resourceLocation = ManifestConfig.GetBackendManifestName(mType2, true);
                        backendPropertyFileInfo.absolutePath = ManifestConfig.GetLocalManifestName(mType2, previousPath);
                        resources.Add(backendPropertyFileInfo);
                    }
                }

                // Clears any post-install tool from an earlier cycle, so that
                // InvokePostInstallTool runs a tool only if DoUpdateCheck loads a valid config
                // again for this cycle.
                _postInstallConfig = null;

                Utils.Log.Info("PreUpdateCheck: " + manifestsInfo);
                return manifestsInfo;
            }
            catch(Exception e)
            {
                Utils.Log.Error("Error occurs while doing PreUpdateCheck.");
                Utils.Log.Error("Error Message: " + e.Message);
                Utils.Log.Error("StackTrace: " + e.StackTrace);
            }

            // On an exception the host receives an empty DownloadInfo instead of null.
            return new DownloadInfo();
        }

        private void UninstallServiceAgent()
        {
            ServiceHelper.UninstallAgentFunc();
        }

        /// <summary>
        /// The uninstall runs on its own thread, so callers in Initialize and DoUpdateCheck
        /// continue at once without waiting for the removal to finish.
        /// </summary>
        private void StartUninstallAgent()
        {
            Utils.Log.Debug("StartUninstallAgent() start");
            Thread agentRemovalThread = new Thread(new ThreadStart(UninstallServiceAgent));
            agentRemovalThread.Start();
        }

        /// <summary>
        /// Counts consecutive failed manifest downloads in a stored counter and reports the failure
        /// once. Counts 0 to 2 are incremented. At 3 it writes the report and stores 4, unless
        /// telemetry is disabled, in which case the count stays at 3 and is tested again next time.
        /// At 4 or more it only logs. A call with no failed resources resets the count to 0.
        /// manifestsFailed and its list must be non-null.
        /// </summary>
        private void CheckDownloadFailCount(DownloadInfo manifestsFailed)
        {
            Utils.Log.Info("CheckDownloadFailCount manifestsFailed:" + manifestsFailed);
            if (0 < manifestsFailed.listResources.Count)
            {
                // fail download action
                int count = Utils.GetDownloadFailCount();
                if (count < MaxDownloadFailCount)
                {
                    Utils.Log.Info(string.Format("Manifest Download Failed less than {0} times send", MaxDownloadFailCount));
                    Utils.SetDownloadFailCount(count + 1);
                    return;
                }
                else if (count == MaxDownloadFailCount)
                {
                    if (Utils.ShouldDisableTelemetryPosting())
                    {
                        Utils.Log.Info("Manifest Download Failed more than" + MaxDownloadFailCount + " times, but telemetry is disabled.");
                        return;
                    }

                    Utils.SetDownloadFailCount(count + 1);
                    string version = "";
                    version = GetDUPversion();
                    // The report file is recreated: the first line is this plugin's version, and
                    // the next line is every failed resourceLocation joined together with no
                    // separator.
                    Txt_Utils.DeleteTxt(MainOSContents.LocalUpdateFailedTxt);
                    Txt_Utils.WriteToTxt(MainOSContents.LocalUpdateFailedTxt, version);
                    string msg = "";
                    foreach (ResourceInfo r in manifestsFailed.listResources)
                    {
                        msg += r.resourceLocation;
                    }
                    Txt_Utils.WriteToTxt(MainOSContents.LocalUpdateFailedTxt, msg);

                    Utils.Log.Info(string.Format("Manifest Download Failed more than {0} times send", MaxDownloadFailCount));
                    // Sends custom command 200 to the agent service through
                    // ServiceController.ExecuteCommand, and only when ServiceHelper can find that
                    // service.
                    NotifyAgentService(200);
                    return;
                }
                else
                {
                    Utils.Log.Info(string.Format("Manifest Download Failed more than {0} times not send", count));
                    return;
                }
            }
            else
            {
                // success action
                if (Utils.GetDownloadFailCount() != 0)
                {
                    Utils.SetDownloadFailCount(0);
                    Utils.Log.Info("Manifest Download Success and set key to 0");
                }
            }
        }

        /// <summary>
        /// Outcome of CheckOverrideFile. SrcError makes DoUpdateCheck return at once; BlackList on
        /// the current set marks the platform as excluded.
        /// </summary>
        private enum OverrideFileCheck
        {
            SrcError = 0,
            BlackList,
            Passed,
        }

        /// <summary>
        /// Looks for the overrides file of the chosen set by exact path and parses it into
        /// updateRequirement, which stays null when it is absent. It removes that entry from the
        /// list whether or not the platform is excluded, so the list left behind holds only
        /// manifests. Any resource with a null absolutePath ends the scan with SrcError.
        /// </summary>
        private OverrideFileCheck CheckOverrideFile(DownloadInfo manifestsSuccessful, out UpdateRequirement updateRequirement, bool isPrevious = false)
        {
            OverrideFileCheck ret = OverrideFileCheck.Passed;
            updateRequirement = null;

            string localPath;
            string propertyOverridesFile = Path.Combine(isPrevious?
                Path.Combine( _downloadFilesBaseDir, "previous")
                : _downloadFilesBaseDir,
                MainOSContents.PropertyOverrides);
            Utils.Log.Info("platform excluded checking, isPrevious:" + isPrevious 
                + ". File: " + propertyOverridesFile);
            // Walks backwards so that RemoveAt does not shift entries that have not yet been
            // visited.
            for (int i = manifestsSuccessful.listResources.Count - 1; i >= 0; i--)
            {
                localPath = manifestsSuccessful.listResources[i].absolutePath;
                if (localPath == null)
                {
                    Utils.Log.Fatal("ResourceInfo absolutpath is null");
                    return OverrideFileCheck.SrcError;
                }

                if (propertyOverridesFile.Equals(localPath))
                {
                    Utils.Log.Debug("check override file info.");
                    updateRequirement = UpdateRequirement.GetInstanceFromFile(localPath);
                    // A null result, meaning the file could not be read as a requirement, is not
                    // an exclusion; the check still passes with no overrides.
                    if (null != updateRequirement && updateRequirement.IsExcluded)
                    {
                        Utils.Log.Info("platform is " + updateRequirement.BisoID + ", it is excluded by " + localPath);
                        ret = OverrideFileCheck.BlackList;
                    }

                    manifestsSuccessful.listResources.RemoveAt(i);
                }
            }

            Utils.Log.Info("platform excluded result:" + ret);
            return ret;
        }

        /// <summary>
        /// Returns the first resource whose absolutePath equals the local manifest name for the
        /// type in the current or "previous" folder, or null. String.Equals is ordinal and
        /// case-sensitive, so a path that differs only in letter case does not match.
        /// </summary>
        private ResourceInfo GetManifestResource(DownloadInfo manifestsSuccessful,
            ManifestType type, bool isPrevious = false)
        {
            ResourceInfo retInfo = null;
            string baseDir = !isPrevious ? _downloadFilesBaseDir
                        : Path.Combine(_downloadFilesBaseDir, "previous");
            string pathToFind = ManifestConfig.GetLocalManifestName(type, baseDir);
            Utils.Log.Info(String.Format("GetManifestResource type: {0}, file: {1}", pathToFind, isPrevious));
            string localPath;
            foreach (ResourceInfo info in manifestsSuccessful.listResources)
            {
                localPath = info.absolutePath;
                if (pathToFind.Equals(localPath))
                {
                    retInfo = info;
                    break;
                }
            }

            if (null == retInfo)
            {
                Utils.Log.Info("GetManifestResource() failed: " + pathToFind);
            }

            return retInfo;
        }

        /// <summary>
        /// Checks one backend manifest in a fixed order and returns false at the first failure: OS
        /// version range, supported locales, parse of the full file list into
        /// partitionFileListMngs, then the minimum plugin version. Only the last step runs after
        /// the files are parsed, so an earlier failure leaves the lists untouched.
        /// </summary>
        private bool CheckBackendManifest(UpdateRequirement updateRequirement, 
            ref List<PartitionFileListManage> partitionFileListMngs, string file, bool isSOS = true)
        {
            bool isOSVersionPickMatched;
            bool isSuccessful = true;
            Utils.Log.Info("CheckBackendManifest: " + file);

            // check OS version is in range
            if (false == ResolveOSVersion.VerifyBackendOSRange(updateRequirement, file, out isOSVersionPickMatched))
            {
                isSuccessful = false;
                if (isOSVersionPickMatched)
                {
                    Utils.Log.Error("DoUpdateCheck OS version, pare error, manifest:" + file);
                }
                else
                {
                    Utils.Log.Info("DoUpdateCheck OS version isn't matched for manifest:" + file);
                }
                return isSuccessful;
            }

            Version pickMinDupVer;
            SupportedLangFilter pickLocaleLimits = null;
            // Check lang is match
            isSuccessful = SupportedLocalesParser.ParseBackendLocaleList(file, ref pickLocaleLimits);
            if (false == isSuccessful)
            {
                return isSuccessful;
            }

            // Passes when the parser reports that all locales are allowed, or when the filter
            // accepts the installed UI culture name, such as "en-US".
            if (false == (SupportedLocalesParser.IsSupportAllLocale
                    || pickLocaleLimits.Qualify(CultureInfo.InstalledUICulture.Name)))
            {
                Utils.Log.Error("DoUpdateCheck current operating system is not in supported locale list, stop updating!");
                isSuccessful = false;
                return isSuccessful;
            }

            isSuccessful = ResolveFileList.ParseBackendFullFiles(file, partitionFileListMngs, out pickMinDupVer);
            if (false == isSuccessful)
            {
                Utils.Log.Error("DoUpdateCheck Parse backend full files failed for manifest:" + file);
                return isSuccessful;
            }

            // For override control
            if (null != updateRequirement && null != updateRequirement.DUPMinVersion)
            {
                Utils.Log.Debug("Required Min DUP version is overrode, oldValue="
                    + (pickMinDupVer == null ? "Null" : pickMinDupVer.ToString())
                    + ", newValue=" + updateRequirement.DUPMinVersion);
                pickMinDupVer = updateRequirement.DUPMinVersion;
            }
            // When this plugin is too old, the parsed files are cleared for the other side only:
            // for an SOS manifest, every partition except Windows; otherwise, only Windows.
            isSuccessful = isSupportedUpdate(pickMinDupVer);
            if (false == isSuccessful)
            {
                foreach (PartitionFileListManage p in partitionFileListMngs)
                {
                    if (isSOS)
                    {
                        if (xmlhelper.PartitionType.Windows != p.Type)
                        {
                            p.FullBackendFiles.Clear();
                        }
                    }
                    else
                    {
                        if (xmlhelper.PartitionType.Windows == p.Type)
                        {
                            p.FullBackendFiles.Clear();
                        }
                    }
                }

            }

            return isSuccessful;
        }

        /// <summary>
        /// Fallback used by DoUpdateCheck when neither SOS manifest passed. It reads the exception
        /// entries of the current SOS manifest and accepts the first one that is not older than the
        /// installed SOS (unless downgrade is allowed), whose minimum plugin version is met and
        /// whose locale rule fits. The accepted version is stored with
        /// ManifestConfig.SetBackendRelPath for a later cycle. A version string that Version cannot
        /// parse throws, which is caught and gives false.
        /// </summary>
        private bool CheckBackendExptionInfo(string file)
        {
            bool isSuccessful = false;
            bool isSOSVerMatched = false;

            if (!File.Exists(file))
            {
                Utils.Log.Warning("CheckBackendExptionInfo() miss menifest file:" + file);
                return false;
            }

            Utils.Log.Info("CheckBackendExptionInfo() enter: " + file);

            List<BackendUpInfo> exptList;
            isSOSVerMatched = SOSRelException.ParseSOSBackendFileException(file, out exptList);
            try
            {
                if (isSOSVerMatched && null != exptList && 0 < exptList.Count)
                {
                    foreach (BackendUpInfo ex in exptList)
                    {
                        if (false == UpdaterUtils.AllowDowngradeSOS())
                        {
                            Version newsosverion = new Version(ex.Version);
                            string oldsosver = RetrieveSOSVer();
                            if (null != oldsosver)
                            {
                                Utils.Log.Info("Current sos version" + oldsosver + " Backend SOS version: "
                                    + ex.Version);
                                Version cursosver = new Version(oldsosver);
                                // Accepts only when the installed version is lower than or equal
                                // to the entry's version. Example: installed 2.1 against entry 2.0
                                // gives CompareTo 1, rejected; against 2.1 it gives 0, accepted.
                                // With no installed version found, the parse result is kept.
                                isSOSVerMatched = (0 >= cursosver.CompareTo(newsosverion));
                            }
                        }

                        if (isSOSVerMatched
                            && isSupportedUpdate(ex.MinDUPVer)
                            && (ex.IsNoLocaleLimit || ex.LangFilter.Qualify(CultureInfo.InstalledUICulture.Name))
                            )
                        {
                            isSuccessful = true;
                            ManifestConfig.SetBackendRelPath(ex.Version);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("CheckBackendExptionInfo: " + e);
            }

            return isSuccessful;
        }

        /// <summary>
        /// Returns null when the input is empty, when neither current key manifest was downloaded,
        /// when manifest generation is running, or when a manifest fails verification or parsing.
        /// Other early exits return packageDownloadInfo, which holds only the post-install tool, or
        /// is null when there is none.
        /// </summary>
        public DownloadInfo DoUpdateCheck(DownloadInfo manifestsSuccessful, DownloadInfo manifestsFailed)
        {
            Utils.Log.Info("DoUpdateCheck manifestsSuccessful:" + manifestsSuccessful);
            DownloadInfo packageDownloadInfo = null;
            if (null == manifestsSuccessful || null == manifestsSuccessful.listResources
                || 0 >= manifestsSuccessful.listResources.Count)
            {
                Utils.Log.Error("DoUpdateCheck manifestsSuccessful is invalid, stop updating!");
                return null;
            }

            // Only the current set is tested here. If it holds neither an SOS nor a Windows
            // manifest, the "previous" set is not tried either.
            if (false == IsExistKeyFile(manifestsSuccessful, false))
            {
                Utils.Log.Warning("SOS manifest file & Windows manifest file all not existing, stop updating!");
                return null;
            }

            if (_genManifestInProgress)
            {
                Utils.Log.Warning("Pluin is generating the manifest. Aborting update checks for now.");
                return null;
            }
            // added for custom action download
            GenCustomActionDownloadInfo(ref packageDownloadInfo, manifestsSuccessful);

            List<PartitionFileListManage> partitionFileListMngs
                = PartitionFileListManage.createFullPartitionList();
            bool isSuccessful = true;
            bool isSOSReady = false;
            bool isWinREReady = false;
            bool excludedFlag = false;
            bool isUpdateFound = false;
            bool isSOSCondPassed = false;
            string manifestPath;
            bool isPrevious = false;
            bool isBlackList = false;

            UpdateRequirement updateRequirement = null;

            // Whether the SOS partition is valid decides three later things: whether download
            // failures are counted, whether a missing SOS manifest removes the agent, and whether
            // SOS partition files are kept in the file lists.
            isSOSReady = WimScanner.IsValidPartition(WimScanner.CompID.SOS);
            if (isSOSReady)
            {
                CheckDownloadFailCount(manifestsFailed);
            }

            // At most two passes: the current set, then the "previous" set. The loop ends as soon
            // as an SOS manifest passes every condition, and always after the previous pass, so
            // isPrevious afterwards names the set whose manifests are used.
            do
            {
                // Check to see if the platform is excluded or not.
                // ensure the include file is downloaded after this call
                OverrideFileCheck overRideRes = CheckOverrideFile(manifestsSuccessful, out updateRequirement, isPrevious);
                if (OverrideFileCheck.Passed == overRideRes)
                {
                    excludedFlag = false;
                    // Check if SOS manifest exists or not.
                    ResourceInfo backendSOSInfo
                        = GetManifestResource(manifestsSuccessful, ManifestType.SOS, isPrevious);
                    if (null != backendSOSInfo)
                    {
                        isUpdateFound = true;
                        manifestPath = backendSOSInfo.absolutePath;

                        if (manifestPath == null)
                        {
                            return packageDownloadInfo;
                        }
                        
                        int index = manifestPath.LastIndexOf('\\');
                        string manifestName = manifestPath.Substring(index + 1).ToLower();


                        // Now verify the SOS manifest (file, signature)
                        isSuccessful = utilities.UpdateChecker.verifyManifest(manifestPath);
                        Version newMinVer = null;
                        if (isSuccessful)
                        {
                            isSuccessful = ResolveFileList.ParseSOSVersionInfo(manifestPath, out newMinVer);
                            if (null != newMinVer)
                            {
                                // Recorded even if the checks below reject this manifest, so a
                                // later FAIL_LACK_FILE result can report the version that was last
                                // parsed.
                                _downloadedVersion = newMinVer.ToString();
                            }
                            // Without downgrade permission the installed SOS must not be newer
                            // than the backend one. Example: installed 3.2 against backend 3.1
                            // fails, so the previous set is tried. An installed version that
                            // cannot be found passes, while one that cannot be parsed fails.
                            if(isSuccessful && 
                                (!UpdaterUtils.AllowDowngradeSOS()))
                            {
                                string oldsosver = RetrieveSOSVer();
                                if (null != oldsosver)
                                {
                                    Utils.Log.Info("Current sos version" + oldsosver 
                                        + " Backend SOS version: " + newMinVer);

                                    Version cursosver = null;
                                    if(SOSVerConfig.TryParseVersion(oldsosver, out cursosver))
                                    {
                                        isSOSCondPassed = (0 >= cursosver.CompareTo(newMinVer));
                                    }
                                    else
                                    {
                                        Utils.Log.Error(
                                            string.Format("Cannot compare Backend SOS version {0}"
                                                + " to Current sos version {1}. ", 
                                                newMinVer.ToString(), 
                                                oldsosver));
                                        isSOSCondPassed = false;
                                    }
                                    
                                }
                                else
                                {
                                    Utils.Log.Debug("Cannot retrieve SOS version, continue to check.");
                                    isSOSCondPassed = true;
                                }
                            }
                            else
                            {
                                isSOSCondPassed = true;
                            }
                        }

                        if (!isSuccessful)
                        {
                            break;
                        }

                        // Check OS version is in range
                        if (isSOSCondPassed)
                        {
                            // On success this fills partitionFileListMngs with the backend files
                            // from the SOS manifest. The same lists collect the Windows manifest
                            // files later.
                            isSOSCondPassed = CheckBackendManifest(updateRequirement, ref partitionFileListMngs,
                                manifestPath);
                        }
                    }
                    else
                    {
                        // Having no SOS manifest is not an error. On the current pass it resets
                        // the found flags; on the previous pass the flags from the current pass
                        // are kept.
                        isSuccessful = true;
                        //Do not need to update SOS. 
                        if (!isPrevious)
                        {
                            excludedFlag = false;
                            isUpdateFound = false;
                        }
                    }
                }
                else if (OverrideFileCheck.SrcError == overRideRes)
                {
                    return packageDownloadInfo;
                }
                else if (OverrideFileCheck.BlackList == overRideRes)
                {
                    Utils.Log.Info("platform is in black list");
                    // Only a blacklist in the current overrides excludes the platform. A later
                    // previous pass that passes clears excludedFlag again, but isBlackList stays
                    // set.
                    if (!isPrevious)
                    {
                        isBlackList = true;
                        excludedFlag = true;
                        isUpdateFound = false;
                    }
                }

                if (isSOSCondPassed)
                {
                    break;
                }

                // exit this while loop,  because it is for rollback
                if (isPrevious)
                {
                    break;
                }

                isPrevious = true;
            } while (!isSOSCondPassed);

            Utils.Log.Debug("SOSCheck result, file condition ispassed: " + isSOSCondPassed
                + ", file format parsed:" + isSuccessful);
            Utils.Log.Debug("Excalibur SOS support:" + isUpdateFound + " mount " + isSOSReady);
            // Decision after the loop. Any failure returns null. An exclusion, or finding no SOS
            // manifest while the SOS partition is invalid, removes the agent. No SOS manifest on a
            // valid partition does nothing. Example: both override files blacklisted means
            // excludedFlag stays true, so the agent is uninstalled.
            if (!isSuccessful)
            {
                return null;
            } else if (excludedFlag || (!isUpdateFound && !isSOSReady))
            {
                Utils.Log.Debug("Don't support SOS. Remove Agent");
                ManifestConfig.ClearbackendRelPath();
                StartUninstallAgent();
                return packageDownloadInfo;
            } else if (!isUpdateFound)
            {
                Utils.Log.Info("Don't support SOS. Donothing");
                ManifestConfig.ClearbackendRelPath();
                return packageDownloadInfo;
            }

            // No SOS manifest passed. Unless the platform is blacklisted, the exception entries
            // may store a backend release path for a later cycle; this call returns no package
            // files either way.
            if (!isSOSCondPassed)
            {
                Utils.Log.Debug("SOS manifest exceptions in blacklist: " + excludedFlag);
                if (!isBlackList)
                {
                    string sosManifestPath = ManifestConfig.GetLocalManifestName(ManifestType.SOS,
                        _downloadFilesBaseDir);
                    isSOSCondPassed = CheckBackendExptionInfo(sosManifestPath);
                    if (!isSOSCondPassed)
                    {
                        ManifestConfig.ClearbackendRelPath();
                    }
                }
                return packageDownloadInfo;
            }

            if (isSOSCondPassed)
            {
                // The Windows manifest comes from the same set as the SOS manifest that passed.
                // Its absence is only logged, and the SOS files still go ahead.
                ResourceInfo backendWinInfo
                    = GetManifestResource(manifestsSuccessful, ManifestType.Windows, isPrevious);
                if (null != backendWinInfo)
                {
                    excludedFlag = false;
                    isUpdateFound = true;

                    Utils.Log.Debug("Doupdatecheck() check windows applciation");

                    manifestPath = backendWinInfo.absolutePath;

                    if (manifestPath == null)
                    {
                        return packageDownloadInfo;
                    }
                    int index = manifestPath.LastIndexOf('\\');
                    string manifestName = manifestPath.Substring(index + 1).ToLower();


                    // Now verify the Windows manifest (file, signature)
                    isSuccessful = utilities.UpdateChecker.verifyManifest(manifestPath);
                    if (isSuccessful)
                    {
                        // isSOS false means that, if this plugin is older than required, only the
                        // Windows partition list is emptied, and the SOS files already gathered
                        // stay.
                        isSuccessful = CheckBackendManifest(updateRequirement, ref partitionFileListMngs,
                            manifestPath, false);
                    }
                }
                else
                {
                    Utils.Log.Info("DoUpdatecheck() can't find winidows manifest file! isPrevious:" + isPrevious);
                }
            }

            bool isTotalSame = false;
            if (isSuccessful)
            {
                // The same hash as the last recorded update means the same manifests are being
                // offered again. Once the attempt count reaches MAX_UPDATES_PER_MANIFEST, the
                // method returns without package files unless unlimited updates are switched on.
                isTotalSame = IsSameManifestAsLast(manifestsSuccessful, isPrevious);
                if (isTotalSame)
                {
                    if (!UpdaterUtils.ShouldAllowUnlimitedUpdates())
                    {
                        int count = UpdaterUtils.GetCountOfUpdateAttempts();
                        if (count >= MAX_UPDATES_PER_MANIFEST)
                        {
                            Utils.Log.Info(String.Format("Disabling updates on this build as we tried {0} times already. It's more than max threshold for this manifest", count));
                            return packageDownloadInfo;
                        }
                    }
                }
                
                // check status of manifests, if the manifest generator process is in progress 
                // return with false update
                if (_genManifestInProgress)
                {
                    Utils.Log.Warning("DoUpdateCheck give up update because local manifests are being generated!");
                    isSuccessful = false;
                }
                else
                {
                    lock (_mutex)
                    {
                        // BEG ParseLocalFullFiles
                        isSuccessful = ResolveFileList.ParseLocalFullFiles(partitionFileListMngs);
                        Utils.Log.FatalIf(isSuccessful, "DoUpdateCheck ParseLocalFullFiles failed!");
                    } // END ParseLocalFullFiles
                }
            }

            if (isSuccessful)
            {
                // BEG ResolveUpdatedAndObsoleteFiles
                isSuccessful = ResolveFileList.ResolveUpdatedAndObsoleteFiles(partitionFileListMngs, isPrevious);
                Utils.Log.FatalIf(isSuccessful, "DoUpdateCheck ResolveUpdatedAndObsoleteFiles failed!");
                // END ResolveUpdatedAndObsoleteFiles

                if (isSuccessful)
                {
                    // BEG Generate manifest
                    isWinREReady = WimScanner.IsValidPartition(WimScanner.CompID.WRE);
                    Utils.Log.Info("DoUpdateCheck isValidPartSOS:" + isSOSReady
                        + ", isValidWinRE:" + isWinREReady);
                    // Empties the lists of any partition that cannot be written: the three
                    // SOS-related types when the SOS partition is invalid, and WINREWIM when WinRE
                    // is invalid.
                    foreach (PartitionFileListManage p in partitionFileListMngs)
                    {
                        if ((false == isSOSReady && (xmlhelper.PartitionType.TorritixSupport == p.Type
                                || xmlhelper.PartitionType.ESP == p.Type
                                || xmlhelper.PartitionType.SOSWIM == p.Type))
                            || (false == isWinREReady && xmlhelper.PartitionType.WINREWIM == p.Type))
                        {
                            p.Reset();
                            Utils.Log.Info("DoUpdateCheck cleared invlid partition files. Type: " + p.Type);
                        }
                    } // for each end

                    // Removes delete nodes that have nothing to do. Its false result, from an SOS
                    // mount failure, is ignored, and the lists not yet filtered are kept as they
                    // are.
                    ensureDelNode(partitionFileListMngs);

                    // CreateDirectory does nothing if the folder exists. BuildManifestForDeployer
                    // writes the deployer's manifest into this folder, and InitiateUpdate later
                    // points Deployer.exe at it.
                    Directory.CreateDirectory(_downloadFilesBaseDir);
                    isSuccessful = ResolveFileList.BuildManifestForDeployer(_downloadFilesBaseDir,
                        partitionFileListMngs, isPrevious);
                    Utils.Log.FatalIf(isSuccessful,
                        "DoUpdateCheck BuildManifestForDeployer failed!");
                    // END Generate manifest

                    // BEG Generate DownloadInfo 
                    if (isSuccessful)
                    {
                        // Appends the updated files to packageDownloadInfo, which may already hold
                        // the post-install tool, and creates it when it is null.
                        GenDownloadInfo(ref packageDownloadInfo, partitionFileListMngs, isTotalSame,
                            isPrevious);
                        if (null != packageDownloadInfo)
                        {
                            _isSilentUpdateAgent = IsSilentUpdateAgent(updateRequirement);
                            // The same flag is kept in the field so that RefreshDownloadList and
                            // IsOnlyBackgroundApp see it in later calls.
                            packageDownloadInfo.options["plugin.host.issilent"]
                                = _isSilentUpdateAgent.ToString();
                            Utils.Log.Info("options plugin.host.issilent:" + _isSilentUpdateAgent);
                        }
                    } // END Generate DownloadInfo  
                }
            }

            // Adds release metadata only when there is at least one resource to download, and
            // reads it from the same manifest set that was chosen.
            AttachSOSMetadata(packageDownloadInfo, manifestsSuccessful, isPrevious);

            Utils.Log.Info("DoUpdateCheck: isSuccessful:" + isSuccessful + ", updated files:"
                + getFilesCount(packageDownloadInfo));
            Utils.Log.TempLog("DoUpdateCheck: " + packageDownloadInfo);
            return packageDownloadInfo;
        }

        /// <summary>
        /// Copies the SOS manifest's release version and date into the options under
        /// "sos.release.version" and "sos.release.date". Values that cannot be read are left out,
        /// and any exception is logged without affecting the returned download info.
        /// </summary>
        private void AttachSOSMetadata(DownloadInfo downloadInfo, DownloadInfo manifestList, bool isPrevious)
        {
            if (downloadInfo?.listResources?.Count > 0)
                try
                {
                    ResourceInfo resourceInfo = GetManifestResource(manifestList, ManifestType.SOS, isPrevious);
                    if (resourceInfo != null)
                    {
                        var releaseVersion = ManifestConfig.GetBackendSOSVersion(resourceInfo.absolutePath);
                        if (releaseVersion != null)
                        {
                            downloadInfo.options["sos.release.version"] = releaseVersion.ToString();
                        }
                        var releaseDate = ManifestConfig.GetBackendSOSReleaseDate(resourceInfo.absolutePath);
                        if (releaseDate.HasValue && releaseDate != null)
                        {
                            downloadInfo.options["sos.release.date"] = releaseDate.Value.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.Log.Fatal("AttachSOSMetadata failed with exception:" + ex.ToString());
                }
        }

        /// <summary>
        /// read Manifest component for manifest in manifestsSuccessful, search for PostInstallTool node 
        /// prepare the package info for the post install tool, and return back.
        /// </summary>
        /// <param name="manifestList"></param>
        /// <returns></returns>
        private ResourceInfo GetPostInstallToolInfo(DownloadInfo manifestList)
        {
            ResourceInfo packageInfo = null;
            ResourceInfo manifestInfo = GetManifestResource(manifestList, ManifestType.CustomAction, false);

            if (null != manifestInfo)
            {
                //check if custom action download is available
                // handle errors for a failed parse
                _postInstallConfig = PostInstallConfig.InitFrom(manifestInfo.absolutePath);
                if (_postInstallConfig != null)
                {
                    if (_postInstallConfig.isValid())
                    {
                        ManifestConfig manifestConfig = ManifestConfig.GetManifestConfig(ManifestType.CustomAction);
                        packageInfo = new ResourceInfo();
                        packageInfo.absolutePath = Utils.UnifyFileFullName(_downloadFilesBaseDir
                            + manifestConfig.BackendURLComponentPath + "\\" + _postInstallConfig.Path);
                        packageInfo.resourceLocation =
                            manifestConfig.GenerateBackendURL(_postInstallConfig.Path, false);
                        packageInfo.signature = _postInstallConfig.Signature;
                        // Stored so that InitiateUpdate can run the tool from the exact path it
                        // was downloaded to, and can log that path if the tool fails.
                        _postInstallConfig.PostInstallToolLocalPath = packageInfo.absolutePath;
                    }
                    else
                    {
                        _postInstallConfig = null;
                    }
                }
            }

            return packageInfo;
        }

        private void InvokePostInstallTool()
        {
            // Runs from InitiateUpdate's finally block, so it happens even when Deployer.exe could
            // not be started. A nonzero exit code is logged and not returned.
            if (_postInstallConfig?.isValid() ?? false)
            {
                int exitCode = _postInstallConfig.Run(null);
                if (exitCode != 0)
                {
                    Utils.Log.Error(String.Format("Error launching post install tool {0} with error code {1}: ",
                        _postInstallConfig.PostInstallToolLocalPath,
                        exitCode));
                }
            }
        }

        /// <summary>
        /// Silent only when the overrides give at least one bound. An unknown installed SOS version,
        /// or one that is not a plain version, counts as silent; otherwise the version must lie
        /// within [min, max], and a missing bound is open. Example: min 1.2, max 2.0, installed 1.5
        /// gives silent.
        /// </summary>
        private bool IsSilentUpdateAgent(UpdateRequirement ur)
        {
            bool silentFlag = true;
            // DoUpdateCheck passes the requirement from the overrides file, null when that file
            // is missing, unverified or has no entry for this platform: no bounds, not silent.
            if (ur?.SilentAgentMaxVersion == null && ur?.SilentAgentMinVersion == null)
            {
                Utils.Log.Info("silentagent max version and silentagent min version are both null");
                silentFlag = false;
            }
            else
            {
                // RetrieveSOSVer may mount the SOS partition when neither registry source has the
                // version.
                string oldVer = RetrieveSOSVer();
                Version installedSOSVersion;
                if (string.IsNullOrEmpty(oldVer) || !SOSVerConfig.TryParseVersion(oldVer, out installedSOSVersion))
                {
                    silentFlag = true;
                }
                else
                {
                    if (ur.SilentAgentMinVersion != null
                        && installedSOSVersion.CompareTo(ur.SilentAgentMinVersion) < 0)
                    {
                        silentFlag = false;
                    }

                    // The maximum is tested only after the minimum passed. Example: min 1.2, max
                    // 2.0, installed 2.1 gives CompareTo 1 against the maximum, so the agent is
                    // not silent.
                    if (silentFlag
                        && ur.SilentAgentMaxVersion != null
                        && installedSOSVersion.CompareTo(ur.SilentAgentMaxVersion) > 0)
                    {
                        silentFlag = false;
                    }
                }

            }
            Utils.Log.Info("IsSilentUpdateAgent returns " + silentFlag);
            return silentFlag;
        }

        /// <summary>
        /// Hashes the Windows and SOS manifests of the chosen set together and compares the result
        /// with the last stored update signature. A null or empty hash never counts as a match, so
        /// missing manifests cannot look like a repeat.
        /// </summary>
        private bool IsSameManifestAsLast(DownloadInfo manifestList, bool isPrevious)
        {
            bool inTotalSameChk = false;
            string combinedHash = null;
            ResourceInfo resource = GetManifestResource(manifestList, ManifestType.Windows, isPrevious);
            ResourceInfo resource2 = GetManifestResource(manifestList, ManifestType.SOS, isPrevious);
            // See if the same manifest (as detected by hash of the file content) has repeated
            combinedHash = BackendManifestsCopy.GenCombinedFilesHash(resource?.absolutePath, resource2?.absolutePath);
            string signature = UpdaterUtils.GetLastUpdateSignature();
            if (!string.IsNullOrEmpty(combinedHash) && String.Equals(signature, combinedHash))
            {
                inTotalSameChk = true;
            }
            Utils.Log.Info("IsSameManifestAsLast result: " + inTotalSameChk + ", hash value:" + combinedHash);
            return inTotalSameChk;
        }

        /// <summary>
        /// Adds one ResourceInfo per updated file, using the file's URL and MD5. If no file needs
        /// downloading but delete nodes must still run, it adds a local manifest that already
        /// exists, signed with its own MD5, so that the list is not empty and the deployer still
        /// runs.
        /// </summary>
        private void GenDownloadInfo(ref DownloadInfo packageDownloadInfo,
            List<PartitionFileListManage> partitionFileListMngs, bool isSameManifest, bool isPrevious = false)
        {
            List<ResourceInfo> resources = null;
            // create result instance
            if (null != packageDownloadInfo)
            {
                resources = packageDownloadInfo.listResources;
            }

            if (null == resources)
            {
                resources = new List<ResourceInfo>();
            }

            // A null list returns before packageDownloadInfo is created, so the caller may get
            // back null.
            if (null == partitionFileListMngs)
            {
                return;
            }

            // Start to generate the download info (package means part of isupp)
            List<BackendFileInfo> backendFiles;
            ResourceInfo info;
            bool? bDelNode = false;
            foreach (PartitionFileListManage p in partitionFileListMngs)
            {
                // For Download update file
                backendFiles = p.UpdatedFiles;
                if (null != backendFiles && 0 < backendFiles.Count)
                {
                    foreach (BackendFileInfo file in backendFiles)
                    {
                        info = new ResourceInfo();
                        info.absolutePath = p.GetLocalSavedFileFullPath(_downloadFilesBaseDir, file);
                        info.resourceLocation = file.FileInfo.URL;
                        info.signature = file.FileInfo.MD5;
                        resources.Add(info);
                    }
                }

                // for delenode action
                if (xmlhelper.PartitionType.WINREWIM != p.Type
                    && true != bDelNode)
                {
                    if (isSameManifest)
                    {
                        bDelNode = p.DelNodesList?.Any(node => node.IfNewRelease == false);
                    }
                    else
                    {
                        bDelNode = p.DelNodesList?.Any();
                    }
                }
            }

            Utils.Log.Debug("GenDownloadInfo() delenode action " + bDelNode);

            // save winPE & sos manifest
            if (!resources.Any() && bDelNode == true)
            {
                string previousPath = isPrevious ? Path.Combine(_downloadFilesBaseDir, "previous")
                    : _downloadFilesBaseDir;

                string localPath = null;
                info = new ResourceInfo();
                ManifestType mType = ManifestType.Windows;
                localPath = ManifestConfig.GetLocalManifestName(mType,
                    previousPath);
                if (File.Exists(localPath))
                {
                    info.absolutePath = localPath;
                    info.resourceLocation = ManifestConfig.GetBackendManifestName(mType, false);
                    info.signature = Utils.GenerateMD5FromFile(localPath);
                    resources.Add(info);
                }
                else
                {
                    mType = ManifestType.SOS;
                    localPath = ManifestConfig.GetLocalManifestName(mType,
                        previousPath);
                    if (File.Exists(localPath))
                    {
                        info.absolutePath = localPath;
                        info.resourceLocation = ManifestConfig.GetBackendManifestName(mType, false);
                        info.signature = Utils.GenerateMD5FromFile(localPath);
                        resources.Add(info);
                    }
                    else
                    {
                        localPath = Path.Combine(previousPath, MainOSContents.PropertyOverrides);
                        if (File.Exists(localPath))
                        {
                            info.absolutePath = localPath;
                            info.resourceLocation = ManifestConfig.BackendBaseURL
                                + "/" + MainOSContents.PropertyOverrides;
                            info.signature = Utils.GenerateMD5FromFile(localPath);
                            resources.Add(info);
                        }
                    }
                }
            }

            if (null == packageDownloadInfo)
            {
                packageDownloadInfo = new DownloadInfo();
                packageDownloadInfo.listResources = resources;
                packageDownloadInfo.applicationName = "SupportAssist OS Recovery Tools";
                packageDownloadInfo.credentials = GetCredentials();
            }

            Utils.Log.Debug("DoUpdateCheck Build downloadInfo successfuly.");
        }

        /// <summary>
        /// Adds the post-install tool, if GetPostInstallToolInfo finds a valid one, to
        /// packageDownloadInfo, and creates the DownloadInfo when it is null. Without a tool,
        /// packageDownloadInfo is left untouched.
        /// </summary>
        private void GenCustomActionDownloadInfo(ref DownloadInfo packageDownloadInfo, DownloadInfo manifestList)
        {
            ResourceInfo postInstallToolInfo = GetPostInstallToolInfo(manifestList);

            if (null != postInstallToolInfo)
            {
                List<ResourceInfo> resources = null;
                // create result instance
                if (null != packageDownloadInfo)
                {
                    resources = packageDownloadInfo.listResources;
                }

                if (null == resources)
                {
                    resources = new List<ResourceInfo>();
                }

                resources.Add(postInstallToolInfo);

                if (null == packageDownloadInfo)
                {
                    packageDownloadInfo = new DownloadInfo();
                    packageDownloadInfo.listResources = resources;
                    packageDownloadInfo.applicationName = "SupportAssist OS Recovery Tools";
                    packageDownloadInfo.credentials = GetCredentials();
                }
            }

            Utils.Log.Debug("DoUpdateCheck Build custom action downloadInfo successfuly.");
        }
        /// <summary>
        /// Sends a custom command code to the agent service. Nothing happens when ServiceHelper
        /// cannot find the service.
        /// </summary>
        private void NotifyAgentService(int command = 200)
        {
            Utils.Log.Info("DoUpdateCheck NotifyAgentService:");
            ServiceController service = null;
            if (ServiceHelper.GetService(MainOSContents.WinServiceAppName, out service))
            {
                Utils.Log.Info("DoUpdateCheck NotifyAgentService send command: " + command);
                service.ExecuteCommand(command);
            }
        }
        /// <summary>
        /// // No Valid SOS & No Valid WinPe, we treat it as a invalid platform
        ///      // But there maybe some special case need be handled. 
        /// </summary>
        /// <param name="downloadDir"></param>
        /// <param name="IsFileOK"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        private bool IsOnlyBackgroundApp(string downloadDir, out bool IsFileOK, Dictionary<string, string> options)
        {
            bool ret = false;
            DUPluginParameters dupParam = new DUPluginParameters(downloadDir);
            IsFileOK = Deployment.Parse(ref dupParam);
            ret = _isSilentUpdateAgent;

            if (false == ret 
                && UpdaterUtils.ShouldInstallSilently())
            {
                ret = true;
            }

            if (false == ret & IsFileOK)
            {
                ret = true;
                if (null != dupParam.Copies)
                {
                    if (dupParam.Copies.Exists(item => (false == (item.IsESPUpdate() || item.IsMainOSUpdate()))))
                    {
                        ret = false;
                    } // else level os install, so need GUI install action
                }
            }

            Utils.Log.Info("IsOnlyBackgroundApp :" + ret);
            return ret;
        }

        /// <summary>
        /// An empty or null list returns false, so InitiateUpdate with nothing listed fails with
        /// FAIL_LACK_FILE. Otherwise every path must be non-empty and exist.
        /// </summary>
        private bool AreAllFilesDownloaded(List<ResourceInfo> resources)
        {
            bool ret = false;
            if (null != resources && 0 < resources.Count)
            {
                ret = resources.All((ResourceInfo res) =>
                {
                    return (!string.IsNullOrEmpty(res.absolutePath) && File.Exists(res.absolutePath));
                });
            }
            return ret;
        }

        /// <summary>
        /// Stores the error code together with the hash of the manifests in downloadDir, and
        /// whether that hash matches the last signature, so that repeated failures on the same
        /// manifests can be recognised. Any exception is logged and swallowed.
        /// </summary>
        private void SaveErrorInfo(string downloadDir, string errorCode)
        {
            try
            {
                BackendManifestsCopy.CalManifestHashString(downloadDir);
                string lastSignature = UpdaterUtils.GetLastUpdateSignature();
                bool isTotalSame = (lastSignature != null && String.Equals(lastSignature, 
                    BackendManifestsCopy.HashString));
                UpdaterUtils.SaveUpdateInfo(errorCode, isTotalSame, 
                    BackendManifestsCopy.HashString, BackendManifestsCopy.VerBuildName);
            }
            catch (Exception e)
            {
                Utils.Log.Error("DUPlugin.SaveErrorInfo error: " + e);
            }
        }

        /// <summary>
        /// Initiates an update using the given DownloadInformation.
        /// </summary>
        /// <param name="packages">the download information. </param>
        /// <returns>an instance of UpdateResult</returns>
        public UpdateResult InitiateUpdate(DownloadInfo packages, LaunchConfig cfg)
        {
            Utils.Log.TempLog("InitiateUpdate: " + packages);
            Utils.Log.Info("InitiateUpdate: updated files:" + getFilesCount(packages));

            UpdaterUtils.SetSourceToReadOnly(false);
            string downloadDir = _downloadFilesBaseDir;

            UpdateResult updateResult = new UpdateResult();

            List<ResourceInfo> resources = packages.listResources;
            // The version reported here is the one DoUpdateCheck parsed from the SOS manifest, and
            // SaveErrorInfo records this failure against the current manifest hash.
            if (false == AreAllFilesDownloaded(resources))
            {
                Utils.Log.Error("Aborting the update as all the files needed for this update are not downloaded!");
                List<InstallResult> isrresult = new List<InstallResult>() { new InstallResult {
                        appName = SOS_Installer_DisplayName,
                        status = InstallResultCode.FAIL_LACK_FILE.ToString(),
                        version = string.IsNullOrEmpty(_downloadedVersion) ? MeaninglessString : _downloadedVersion,
                        logPath = MeaninglessString
                    } };
                updateResult.installResults = isrresult;
                UpdaterUtils.SetSourceToReadOnly(true);
                SaveErrorInfo(downloadDir, InstallResultCode.FAIL_LACK_FILE.ToString());
                return updateResult;
            }

            string installPath = Utils.GetInstallPath();
            if (!installPath.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
            {
                installPath = installPath + Utils.PATH_SEPARATOR_WINDOWS_STRING;
            }
            // The install path gets a trailing separator if it lacks one. Example: "C:\App" gives
            // "C:\App\Deployer.exe".
            string deployerProgramName = Utils.UnifyFileFullName(installPath + Deployer_Program_Name);

            int deployeeProcessExitCode = INVALID_EXITCODE;
            bool prisaRixResultFileGenerated = false;

            GeneralInstallResultWrapper deployResultWrapper = new DeployResultWrapper();
            // Removes any earlier result file before the run, so that Parse cannot read results
            // left over from an older deploy.
            deployResultWrapper.Clean(downloadDir);
            string deployerArguments = downloadDir;
            // A trailing backslash is dropped before quoting, because a backslash just before a
            // closing quote would escape that quote in Windows command-line parsing. Example:
            // "C:\x y\DownloadFiles\" becomes "\"C:\x y\DownloadFiles\"".
            if (deployerArguments.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
            {
                deployerArguments = deployerArguments.Substring(0, deployerArguments.Length - 1);
            }
            if (deployerArguments.Contains(" ")) // only for alienware folder is ok
            {
                deployerArguments = "\"" + deployerArguments + "\"";
            }

            bool shouldInstallInFG = true;
            // The out value is the Deployment.Parse result. If parsing failed, the update stops
            // with FAIL_LACK_FILE and the deployer is never started.
            bool flag = IsOnlyBackgroundApp(downloadDir, out shouldInstallInFG, packages.options);
            List<InstallResult> results = null;
            if (!shouldInstallInFG)
            {
                Utils.Log.Info("InitiateUpdate(), check deploy file list error! ");

                List<InstallResult> isrresult =
                    new List<InstallResult>() { new InstallResult {
                        appName = SOS_Installer_DisplayName,
                        status = InstallResultCode.FAIL_LACK_FILE.ToString(),
                        version = MeaninglessString,
                        logPath= MeaninglessString} };
                updateResult.installResults = isrresult;
                UpdaterUtils.SetSourceToReadOnly(true);
                return updateResult;
            }

            if (flag)
            {
                deployerArguments += " -m";
            }

            bool isRunDeployerInUIMode = UpdaterUtils.DoRunDeployerInUIMode(false);
            bool shouldRenameFolder = UpdaterUtils.ShouldPreserveDownloadFolder(false);
            Utils.Log.Info("InitiateUpdate: isRunDeployerInUIMode=" + isRunDeployerInUIMode
                + ", deployerProgramName=[" + deployerProgramName + "], deployerArguments=["
                + deployerArguments + "] shouldRenameFolder=[" + shouldRenameFolder + "] createOnlyForActiveUser=" + true);
            try
            {
                WimHealthHelper.GetInstance().DisableWimHealthCheck(true);
                // A direct launch is used in UI debug mode or for background-only work. Otherwise
                // the deployer is started in the user's session from LocalSystem while holding
                // _mutex, and the finally block clears the generation flag even if the launch
                // throws.
                if (isRunDeployerInUIMode || flag)
                {
                    ProcessStartInfo deployerProcessInfo = new ProcessStartInfo();
                    deployerProcessInfo.FileName = deployerProgramName;
                    deployerProcessInfo.Arguments = deployerArguments;
                    Process deployerProcess = Process.Start(deployerProcessInfo);
                    deployerProcess.WaitForExit();
                    deployeeProcessExitCode = deployerProcess.ExitCode;
                    // Means only that the process ran; Parse decides below whether a usable result
                    // file exists.
                    prisaRixResultFileGenerated = true;
                }
                else
                {
                    lock (_mutex)
                    {
                        _genManifestInProgress = true;
                        try
                        {
                            deployeeProcessExitCode = utilities.ProcessHelper.CreateUIProcessFromLocalSystem(deployerProgramName, deployerArguments, true, false);
                            prisaRixResultFileGenerated = true;
                        }
                        finally
                        {
                            _genManifestInProgress = false;
                        }
                    }
                }

                Utils.Log.Info("Deployer existed : exitCode" + deployeeProcessExitCode);
            }
            catch (Win32Exception e)
            {
                Utils.Log.Warning("InitiateUpdate: Win32Exception:" + e);
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("InitiateUpdate: Create process Exception:" + e);
            }
            finally
            {
                // Runs whether or not the deployer started, then switches the WIM health checks
                // back on that were disabled before the launch.
                InvokePostInstallTool();
                WimHealthHelper.GetInstance().DisableWimHealthCheck(false);
            }


            updateResult.shouldRestartSystem = false;

            if (prisaRixResultFileGenerated)
            {
                bool isSuccessful = false;
                string retryCode = "";
                List<InstallResultInfo> deployResults = null;
                bool bResultParsed = deployResultWrapper.Parse(downloadDir
                    , out retryCode, out deployResults);
                Utils.Log.WarningIf(bResultParsed, "deployResultWrapper.Parse failed");
                // When the results were parsed, a retry code takes precedence; otherwise each
                // deploy result becomes an install result.
                if (bResultParsed) // failed result parsed or file error
                {
                    // A retry code replaces the per-application results with a single entry whose
                    // status is that code.
                    if (!(string.IsNullOrEmpty(retryCode)))
                    {
                        Utils.Log.Info("parse retryUpdate success.retrycode is " + retryCode);
                        results = new List<InstallResult>() { new InstallResult() {
                            appName = SOS_Installer_DisplayName,
                            status = retryCode,
                            version = MeaninglessString,
                            logPath = MeaninglessString} };
                    }
                    else
                    {
                        bool bRestartFlag = false;

                        Utils.Log.FatalIf((null != deployResults && 0 < deployResults.Count),
                            "Abnormal deployResult:" + (null == deployResults ? "null" : "" + deployResults.Count));

                        results = new List<InstallResult>();
                        isSuccessful = true;
                        string appName;
                        string version;
                        foreach (InstallResultInfo resultItem in deployResults)
                        {
                            // A restart is requested if any result asks for one. Success requires
                            // every result to be SUCCESS, and an empty list counts as success.
                            // Example: SUCCESS plus one failure keeps the download folder.
                            bRestartFlag = bRestartFlag || resultItem.ShouldRestartSystem;
                            if (null != resultItem.ProgInfo)
                            {
                                appName = resultItem.ProgInfo.DisplayName;
                                version = resultItem.ProgInfo.DisplayVersion;
                            }
                            else
                            {
                                appName = null;
                                version = null;
                            }
                            isSuccessful &= (resultItem.ResultCode == InstallResultCode.SUCCESS);

                            results.Add(new InstallResult()
                            {
                                appName = appName,
                                status = resultItem.ResultCode.ToString(),
                                version = version,
                                logPath = resultItem.LogFullPath
                            }
                            );
                        }

                        updateResult.shouldRestartSystem = bRestartFlag;

                        if (isSuccessful)
                        {
                            try
                            {
                                ManifestConfig.ClearbackendRelPath();
                                // clear the files for downloaded files
                                if (shouldRenameFolder)
                                {
                                    // Strips trailing separators, then appends DateTime.Now.Ticks.
                                    // Example: "...\DownloadFiles\" becomes "...\DownloadFiles"
                                    // followed by the tick count, so that each preserved folder
                                    // gets a distinct name.
                                    string tmp = _downloadFilesBaseDir.Trim();
                                    while (tmp.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
                                    {
                                        tmp = tmp.Substring(0, tmp.Length - 1);
                                    }
                                    tmp = tmp + DateTime.Now.Ticks;

                                    Directory.Move(_downloadFilesBaseDir, tmp);
                                }
                                else
                                {
                                    Directory.Delete(downloadDir, true);
                                }
                            }
                            catch (System.Exception e)
                            {
                                Utils.Log.Fatal("Directory.Delete failed in InitiateUpdate(). Exception:" + e);
                            }
                        }
                    }
                }
                else
                {
                    results = new List<InstallResult>()
                    { new InstallResult {
                        appName = SOS_Installer_DisplayName,
                        status = InstallResultCode.FAIL_LACK_FILE.ToString(),
                        version = MeaninglessString,
                        logPath = MeaninglessString} };
                }

            } // end if
            else
            {
                results = new List<InstallResult>()
                    { new InstallResult {
                        appName = SOS_Installer_DisplayName,
                        status = InstallResultCode.FAIL_CREATE_PROCESS.ToString(),
                        version = MeaninglessString,
                        logPath = MeaninglessString}};
            }
            updateResult.installResults = results;

            // Runs after every deploy, whatever the outcome, and may report this package list when
            // the repeat-attempt limit has just been reached.
            CheckForTooManyUpdates(packages);

            StringBuilder sb = new StringBuilder("UpdateResult: shouldRestartSystem:")
                .Append(updateResult.shouldRestartSystem)
                .Append(", installResults:");
            if (null == results)
            {
                sb.Append("null");
            }
            else
            {
                results.ForEach(ir => sb.Append("App:").Append(ir.appName).Append(", logPath:").Append(ir.logPath)
                    .Append(", status:").Append(ir.status).Append(", version:")
                    .Append(ir.version).Append("\n"));
            }

            ApplySystemSettings();
            CheckAgentServiceSetting();

            UpdaterUtils.SetSourceToReadOnly(true);

            Utils.Log.Info("DUPlugin InitiateUpdate exist : " + sb);
            return updateResult;
        }

        /// <summary>
        /// Reports only when the attempt count equals MAX_UPDATES_PER_MANIFEST exactly and
        /// telemetry is allowed, so the report is written once per run of repeats. The file holds
        /// the last BIOS version, the SOS version, the resource count and up to three paths
        /// separated by ';'. Example: 5 resources write "5" and the first three paths.
        /// </summary>
        private void CheckForTooManyUpdates(DownloadInfo packages)
        {
            int count = 0;
            Utils.Log.Debug("CheckForTooManyUpdates() enter");
            try
            {
                count = UpdaterUtils.GetCountOfUpdateAttempts();
                if (MAX_UPDATES_PER_MANIFEST == count && Utils.ShouldDisableTelemetryPosting() == false)
                {
                    string files = string.Empty;
                    int fileCount = 0;
                    if (null != packages && packages.listResources != null && packages.listResources.Count > 0)
                    {
                        var max = packages.listResources.Count > 3 ? 3 : packages.listResources.Count;
                        for (int i = 0; i < max; i++)
                        {
                            files += packages.listResources[i].absolutePath + ";";
                        }
                        fileCount = packages.listResources.Count;
                        Utils.Log.Debug("fileList: " + files);
                    }
                    else
                    {
                        files = "null";
                    }
                    string lastBIOSVer;
                    string lastSOSVer;
                    UpdaterUtils.GetManyUpdateInfo(out lastBIOSVer, out lastSOSVer);
                    if (string.IsNullOrEmpty(lastBIOSVer))
                    {
                        lastBIOSVer = "unknown";
                    }

                    if (string.IsNullOrEmpty(lastSOSVer))
                    {
                        lastSOSVer = "NA";
                    }

                    Txt_Utils.DeleteTxt(MainOSContents.LocalMultiUpdateTxt);
                    Txt_Utils.WriteToTxt(MainOSContents.LocalMultiUpdateTxt, lastBIOSVer);
                    Txt_Utils.WriteToTxt(MainOSContents.LocalMultiUpdateTxt, lastSOSVer);
                    Txt_Utils.WriteToTxt(MainOSContents.LocalMultiUpdateTxt, fileCount.ToString());
                    Txt_Utils.WriteToTxt(MainOSContents.LocalMultiUpdateTxt, files);

                    Utils.Log.Info("Update Download same manifest files count: " + count);
                    NotifyAgentService(201);
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("CheckForTooManyUpdates:" + e);
            }
        }

        /// <summary>
        /// message is posted when exception is catched
        /// </summary>
        /// <param name="packages"></param>
        public void OnError(DUPluginError error, DownloadInfo packages)
        {
            Utils.Log.Warning("DUPlugin OnError is called. error=" + error);
            try
            {
                Directory.Delete(_downloadFilesBaseDir, true);
            }
            catch (System.Exception e)
            {
                Utils.Log.Fatal("DUPlugin Directory.Delete failed in OnError(). Exception:" + e);
            }
            finally
            {
                WimHealthHelper.GetInstance().DisableWimHealthCheck(false);
            }
        }

        public void Cleanup()
        {
            Utils.Log.Info("DUPlugin Cleanup() enter");
        }

        /// <summary>
        /// Releases the manifest timer and the WIM health helper.
        /// </summary>
        public void Dispose()
        {
            Utils.Log.Info("DUPlugin Dispose() enter");

            if (_manifestTimer != null)
            {
                _manifestTimer.Dispose();
                _manifestTimer = null;
            }

            WimHealthHelper.GetInstance().Dispose();
            Utils.Log.Info("DUPlugin Dispose() exit");
        }

        /// <summary>
        /// Sets the static base URL that PreUpdateCheck uses to build the overrides URLs for both
        /// the current and the previous set.
        /// </summary>
        public void SetDownloadServerURL(string url)
        {
            Utils.Log.Info("DUPlugin SetDownloadServerURL:" + url);
            ManifestConfig.BackendBaseURL = url;
        }

        public string GetDownloadServerURL()
        {
            string url = ManifestConfig.BackendBaseURL;
            Utils.Log.Info("DUPlugin GetDownloadServerURL:" + url);
            return url;
        }

        /// <summary>
        /// Returns copies of the entries whose local file is missing, whose MD5 is empty, or whose
        /// MD5 differs case-sensitively from the signature. The list is walked from the end, so the
        /// order comes out reversed. Example: entries A, B, C with B cached give C, A. packages
        /// must be non-null.
        /// </summary>
        public DownloadInfo RefreshDownloadList(DownloadInfo packages)
        {
            Utils.Log.TempLog("RefreshDownloadList Enter: " + packages);
            Utils.Log.Info("RefreshDownloadList: updated files:" + getFilesCount(packages));

            Utils.Log.FatalIf((null != packages), null);

            string localCacheMD5;
            List<ResourceInfo> orgLst = packages.listResources;
            ResourceInfo tmpInfo;
            ResourceInfo InfoNeedDownload;
            bool hashMatched;
            DownloadInfo retInfo = new DownloadInfo();

            List<ResourceInfo> updateLst = new List<ResourceInfo>();

            if (null != orgLst)
            {
                for (int i = orgLst.Count - 1; i >= 0; i--)
                {
                    tmpInfo = orgLst[i];

                    hashMatched = false;

                    if (File.Exists(tmpInfo.absolutePath))
                    {
                        localCacheMD5 = Utils.GenerateMD5FromFile(tmpInfo.absolutePath);

                        if (!string.IsNullOrWhiteSpace(localCacheMD5))
                        {
                            Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(tmpInfo.signature), null);
                            if (localCacheMD5.Equals(tmpInfo.signature))
                            {
                                hashMatched = true;
                            }
                        }

                        Utils.Log.TempLog("RefreshDownloadList MD5 matched?:" + hashMatched
                            + ", back:" + tmpInfo.absolutePath + ", local:" + localCacheMD5);
                    }

                    if (!hashMatched)
                    {
                        InfoNeedDownload = new ResourceInfo();
                        InfoNeedDownload.absolutePath = tmpInfo.absolutePath;
                        InfoNeedDownload.resourceLocation = tmpInfo.resourceLocation;
                        InfoNeedDownload.signature = tmpInfo.signature;

                        updateLst.Add(InfoNeedDownload);
                    }
                }
            } // ret downloadinfo default is empty instance

            retInfo.listResources = updateLst;
            retInfo.applicationName = "SupportAssist OS Recovery Tools";
            retInfo.credentials = GetCredentials();

            // A non-empty options dictionary is shared rather than copied, so the silent flag
            // written below also appears in the caller's packages.options.
            if (null != packages.options && 0 < packages.options.Count)
            {
                retInfo.options = packages.options;
            }

            if (null == retInfo.options)
            {
                retInfo.options = new Dictionary<string, string>();
            }

            retInfo.options["plugin.host.issilent"] = _isSilentUpdateAgent.ToString();

            Utils.Log.TempLog("RefreshDownloadList Result: " + retInfo);
            Utils.Log.Info("RefreshDownloadList: Result updated files:" + getFilesCount(retInfo));
            return retInfo;
        }
        #endregion

        private static bool isSupportedUpdate(Version minDUPVersion)
        {
            bool isSuccessful;
            Version dllVersion = Assembly.GetCallingAssembly().GetName().Version;
            if (null == minDUPVersion)
            {
                isSuccessful = true;
            }
            else
            {
                isSuccessful = (0 <= dllVersion.CompareTo(minDUPVersion));
                Utils.Log.ErrorIf(isSuccessful,
                    "Will skip not supported update! DLL:" + dllVersion + ", Manifest:" + minDUPVersion);
            }

            Utils.Log.Info("isSupportedUpdate result:" + isSuccessful
                + ", DLL:" + dllVersion + ", Manifest:" + minDUPVersion);

            return isSuccessful;
        }

        private static string GetDUPversion()
        {
            Version dllVersion = Assembly.GetCallingAssembly().GetName().Version;
            Utils.Log.Info("Duplugin version:" + dllVersion);
            return dllVersion.ToString();
        }
        private static int getFilesCount(DownloadInfo dlInfo)
        {
            int count;
            if (null == dlInfo || null == dlInfo.listResources)
            {
                count = 0;
            }
            else
            {
                count = dlInfo.listResources.Count;
            }

            return count;
        }

        /// <summary>
        /// Reads the account name and encrypted password through UpdaterUtils and decrypts the
        /// password with CommonCipher, caching the credential only when decryption succeeds. Any
        /// failure returns null.
        /// </summary>
        private NetworkCredential GetCredentials()
        {
            NetworkCredential credential = Credentials;
            if (null == credential)
            {
                string accountName;
                string encryptedPasswd;
                if (UpdaterUtils.getBackendCredentials(out accountName, out encryptedPasswd)) {
                    string passwd = CommonCipher.GetInstance().DecryptBase64EncodedData(encryptedPasswd);
                    if(null == passwd) {
                        Utils.Log.Warning("GetCredentials Invalid password! Ignoring credential info and using null credentials");
                    } else {
                        Credentials = credential = new NetworkCredential(accountName, passwd);
                        Utils.Log.Info("GetCredentials Using credentials for downloads from backend");
                    }
                } else {
                    Utils.Log.Warning("GetCredentials getBackendCredentials failed.");
                }
            }

            return credential;
        }

        /// <summary>
        /// Returns at once if generation is already flagged. Under _mutex it applies system
        /// settings, then rescans the first two partition manifests only when isPartLocalManExpired
        /// reports them stale, and the SOS and WinRE WIM manifests only when they are missing. The
        /// flag is cleared in finally, even after an exception.
        /// </summary>
        private void onManifestScanTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_genManifestInProgress)
            {
                return;
            }

            Utils.Log.Info("onWimScanTimerElapsed enter");

            // initialize data first
            string localManifestDsp = MainOSContents.GetPartLocalManPath("DELLSUPPORT");
            string localManifestEsp = MainOSContents.GetPartLocalManPath("ESP");
            string localManifestSOS = MainOSContents.GetPartLocalManPath("SOSWIM");
            string localManifestWinRE = MainOSContents.GetPartLocalManPath("WREWIM");
            try
            {
                lock (_mutex)
                {
                    ApplySystemSettings();
                    _genManifestInProgress = true;

                    if (isPartLocalManExpired(localManifestDsp))
                    {
                        Utils.Log.Debug("isPartLocalManExpired DSP:" + localManifestDsp + ", expired");
                        sosinstaller.force_scan_dellsupport();
                    }
                    if (isPartLocalManExpired(localManifestEsp))
                    {
                        Utils.Log.Debug("isPartLocalManExpired ESP:" + localManifestEsp + ", expired");
                        sosinstaller.force_scan_esp();
                    }

                    if (false == File.Exists(localManifestSOS))
                    {
                        Utils.Log.Debug(string.Format("soswim manifest file is Expired, Before ScanSosWim:{0}",
                            DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                        WimScanner.ScanSosWim();
                        Utils.Log.Debug(string.Format("After ScanSosWim:{0}",
                            DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                    }


                    if (false == File.Exists(localManifestWinRE))
                    {
                        Utils.Log.Debug(string.Format("wrewim manifest file is Expired, Before ScanWinreWim:{0}",
                            DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                        WimScanner.ScanWreWim();
                        Utils.Log.Debug(string.Format("After ScanWinreWim:{0}",
                            DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error(string.Format("Exception on WIM generation: {0}", ex.Message));
            }
            finally
            {
                _genManifestInProgress = false;
            }
        }

        private static void TelemetryScanTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Utils.Log.Info("TelemetryTimerElapsed enter");
            int exitCode = -123000;

            // Directory.GetParent of a path with a trailing separator returns that same folder.
            // Example: "C:\P\bin" gives C:\P\audit\TelemetryUtility.exe, while "C:\P\bin\" gives
            // C:\P\bin\audit\TelemetryUtility.exe.
            string telemetryFullPath = Path.Combine(Directory.GetParent(Utils.GetInstallPath()).ToString(),
                 "audit", "TelemetryUtility.exe");
            try
            {
                // Interval(Hours) in utline is 5 hours
                string telemetryParameters = string.Format("{0} {1} 5", _name, _version);
                Utils.Log.Info(string.Format("Launching TelemetryUtility process:{0} {1}",
                    telemetryFullPath, telemetryParameters));
                exitCode = utilities.ProcessHelper.SimpleProcessStart(telemetryFullPath, telemetryParameters);
                Utils.Log.Info("Completed launching TelemetryUtility process. exitCode:" + exitCode);
                Utils.Log.ErrorIf(0 == exitCode, "Failed to launching profile ollector process. exitCode:" + exitCode);
            }
            catch (System.Exception ex)
            {
                Utils.Log.Error("Failed to create user process to collect profile from Service. Exception:" + ex);
                exitCode = -123001;
            }
            Utils.Log.Debug("Leave collectCurrentUserProfile() ExitCode:" + exitCode);
        }

        /// <summary>
        /// Tries four sources in turn and returns the first version found, or null: the 32-bit HKLM
        /// registry value, the installed program version of the agent service, then, with the SOS
        /// partition mounted, MainUI.exe's product version and finally a "Service OS" line in
        /// buildinfo.txt. The partition is unmounted only if it was mounted here.
        /// </summary>
        private static string RetrieveSOSVer()
        {
            // 1. from registry
            string currentVersion = null;

            RegistryKey hklm_rk2 = null;
            RegistryKey baseMachineKey = null;
            try
            {
                baseMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                hklm_rk2 = baseMachineKey.OpenSubKey(RegistryContents.SOS_HKLM_Regsitry_Entry, false);
                if (hklm_rk2 != null)
                {
                    object sosVerionObj = hklm_rk2.GetValue(RegistryContents.SOSVersion);
                    if (sosVerionObj != null)
                    {
                        currentVersion = sosVerionObj.ToString();
                    }
                    Utils.Log.Info("Find SOS verion from register: " + currentVersion);
                    hklm_rk2.Close();
                }
            }
            catch (Exception e)
            {
                Utils.Log.Warning("Error to retrieve sos version from register, exception: " + e);
            }
            finally
            {
                if (baseMachineKey != null)
                {
                    baseMachineKey.Close();
                }
            }

            if (null != currentVersion)
            {
                return currentVersion;
            }

            currentVersion = utilities.Utils.RetrieveProgVersion(MainOSContents.WinServiceAppName,
                    MainOSContents.Publisher);
            if (null != currentVersion)
            {
                Utils.Log.Info("Current installed agent version is: " + currentVersion);
                return currentVersion;
            }

            // 2. retrieve from registry failed, then try PE resource file
            // 2.1 try MainUI.exe product version
            if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, SosMP, null))
            {
                FileInfo mainUiFile = null;
                string mainUIFilePath = Path.Combine(SosMP, "apps\\bin", "MainUI.exe");
                Utils.Log.Info("MainUI.exe path: " + mainUIFilePath);

                try
                {
                    mainUiFile = new FileInfo(mainUIFilePath);
                }
                catch (Exception e)
                {
                    Utils.Log.Error("Exception occurs when retrieving MainUI.exe file infor: " + e);
                }


                if (null != mainUiFile && mainUiFile.Exists)
                {
                    currentVersion = FileVersionInfo.GetVersionInfo(mainUIFilePath).ProductVersion;
                    Utils.Log.Info("MainUI.exe version is " + currentVersion);
                }
                else
                {
                    Utils.Log.Error("MainUI.exe doesnot exist, path: " + mainUIFilePath);
                }

                // 2.2 try buildinfo.txt file
                if (null == currentVersion)
                {
                    string buildinfoPath = Path.Combine(SosMP, "apps\\bin", "buildinfo.txt");
                    StreamReader rd = null;
                    try
                    {
                        rd = new StreamReader(buildinfoPath,
                            Encoding.Default);
                        string line;
                        while ((line = rd.ReadLine()) != null)
                        {
                            if (line.StartsWith("Service OS"))
                            {
                                // Splits on every colon and keeps the second piece, trimmed.
                                // Example: "Service OS: 5.4.1" gives "5.4.1". The loop keeps
                                // reading, so the last matching line wins.
                                string[] items = line.Split(new char[] { ':' });
                                if (null != items && 1 < items.Length)
                                {
                                    currentVersion = items[1].Trim();
                                    Utils.Log.Info("SOS version extracting from buildinfo.txt is "
                                        + currentVersion);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Log.Error("Exception when retrieving SOS version from " +
                            buildinfoPath + " exception:" + ex);
                    }
                    finally
                    {
                        if (null != rd)
                        {
                            rd.Close();
                        }
                    }
                }

                PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, SosMP);
            }

            return currentVersion;
        }

        /// <summary>
        /// Keeps only the delete nodes that still have work to do. For the support partition, it
        /// keeps files or folders that exist under the mounted SOS partition, plus nodes with a
        /// container. For Windows, it keeps allowed HKLM values. For ESP, it keeps paths under the
        /// SOS folder that exist. A failed SOS mount returns false at once, while a failed ESP
        /// mount leaves that list unfiltered.
        /// </summary>
        private bool ensureDelNode(List<PartitionFileListManage> partMngLst)
        {
            bool isDPMounted = false;
            foreach (PartitionFileListManage partMng in partMngLst)
            {
                if (null == partMng.DelNodesList || 0 == partMng.DelNodesList.Count)
                {
                    Utils.Log.Debug("no delete node for partition: " + partMng.Type);
                    continue;
                }

                if (xmlhelper.PartitionType.TorritixSupport == partMng.Type)
                {
                    if (false == isDPMounted)
                    {
                        if (false == PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, SosMP, null))
                        {
                            return false;
                        }
                        isDPMounted = true;
                    }

                    List<DeleteNodeInfo> filteredNodes = new List<DeleteNodeInfo>();
                    foreach (DeleteNodeInfo nodeInfo in partMng.DelNodesList)
                    {
                        if (nodeInfo.IsRegisterKey)
                        {
                            Utils.Log.Warning("Not support register key deleting ");
                            continue;
                        }

                        // A node with a container is kept without checking whether its target
                        // exists, so the existence check below applies only to plain paths.
                        if (string.IsNullOrEmpty(nodeInfo.Container))
                        {
                            string path = Path.Combine(SosMP, nodeInfo.TargetPath);
                            Utils.Log.Debug("Delete node path: " + path);
                            if (Directory.Exists(path))
                            {
                                Utils.Log.Debug("Add delete node: " + nodeInfo.TargetPath);
                                filteredNodes.Add(nodeInfo);
                            }
                            else if (File.Exists(path))
                            {
                                Utils.Log.Debug("Add delete node: " + nodeInfo.TargetPath);
                                filteredNodes.Add(nodeInfo);
                            }
                        }
                        else
                        {
                            Utils.Log.Debug("Add delete node: " + nodeInfo.TargetPath
                                + ", container: " + nodeInfo.Container);
                            filteredNodes.Add(nodeInfo);
                        }

                    }

                    partMng.DelNodesList = filteredNodes;

                    if (isDPMounted)
                    {
                        PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, SosMP);
                        isDPMounted = false;
                    }
                } // end of TorritixSupport

                if (xmlhelper.PartitionType.Windows == partMng.Type)
                {
                    List<DeleteNodeInfo> filteredNodes = new List<DeleteNodeInfo>();
                    foreach (DeleteNodeInfo nodeInfo in partMng.DelNodesList)
                    {
                        if (false == nodeInfo.IsRegisterKey)
                        {
                            Utils.Log.Warning("Not support for windows, delete node path: "
                                + nodeInfo.TargetPath);

                            continue;
                        }

                        Utils.Log.Debug("Delete register path: " + nodeInfo.TargetPath);
                        Microsoft.Win32.RegistryHive hive = Microsoft.Win32.RegistryHive.LocalMachine;
                        string regKey = string.Empty;
                        string regValue = string.Empty;
                        RegistryValueKind regValKind = RegistryValueKind.String;
                        object regData = null;
                        // The key must be non-empty, in HKLM and start with one of the two allowed
                        // prefixes, using a case-sensitive prefix test; anything else is skipped.
                        if (xmlhelper.Common.DeleteNodeConfig.ParseRegPath(nodeInfo.TargetPath, ref hive, ref regKey, ref regValue))
                        {
                            // no part other than agent and plugin items are supported currently.
                            if (string.IsNullOrEmpty(regKey)
                                || Microsoft.Win32.RegistryHive.LocalMachine != hive
                                || (false == regKey.StartsWith(AgentKeyPath)
                                    && false == regKey.StartsWith(PluginKeyPath))
                                )
                            {
                                Utils.Log.Warning("Delete register is forbidden, delete node path: "
                                    + nodeInfo.TargetPath);

                                continue;
                            }

                            if (Utils.GetRegistryInfo(hive, regKey,
                                    regValue, ref regData, ref regValKind, RegistryView.Registry64))
                            {
                                // Kept when the value can be read and either no new data is given
                                // or the current data differs, ignoring case. Example: NewData "1"
                                // with current "1" is dropped as already applied.
                                if (string.IsNullOrEmpty(nodeInfo.NewData)
                                    || 0 != string.Compare(nodeInfo.NewData, regData.ToString(), true) )
                                {
                                    Utils.Log.Debug("Add delete node : " + nodeInfo.TargetPath);
                                    filteredNodes.Add(nodeInfo);
                                }
                            }
                        }

                    } // end of foreach

                    partMng.DelNodesList = filteredNodes;
                } // end of Windows

                if (xmlhelper.PartitionType.ESP == partMng.Type)
                {
                    if (false == isDPMounted)
                    {
                        if (false == PartitionHelper.TryMountPartition(PartitionHelper.CompID.ESP, ESPMP, null))
                        {
                            Utils.Log.Warning("mount ESP failed, mount point: " + ESPMP);
                            continue;
                        }
                        isDPMounted = true;
                    }

                    List<DeleteNodeInfo> filteredNodes = new List<DeleteNodeInfo>();
                    foreach (DeleteNodeInfo nodeInfo in partMng.DelNodesList)
                    {
                        if (nodeInfo.IsRegisterKey)
                        {
                            Utils.Log.Warning("Not support for ESP, delete node path: "
                                + nodeInfo.TargetPath);
                            continue;
                        }

                        string localPath = nodeInfo.TargetPath;
                        if (!string.IsNullOrEmpty(localPath))
                        {
                            // Only the lower-cased copy is tested and combined with the mount
                            // point. The node keeps its original TargetPath.
                            localPath = localPath.ToLower();
                            // the node path must start with this, case insensitive for compare
                            if (false == localPath.StartsWith(SOSDirInESP))
                            {
                                Utils.Log.Warning("This op is forbidden for ESP, delete node path: "
                                    + nodeInfo.TargetPath);
                                continue;
                            }

                            localPath = Path.Combine(ESPMP, localPath);
                            Utils.Log.Debug("Delete node path: " + localPath);
                            if (Directory.Exists(localPath))
                            {
                                Utils.Log.Debug("Add delete node: " + nodeInfo.TargetPath);
                                filteredNodes.Add(nodeInfo);
                            }
                            else if (File.Exists(localPath))
                            {
                                Utils.Log.Debug("Add delete node: " + nodeInfo.TargetPath);
                                filteredNodes.Add(nodeInfo);
                            }
                        }

                    }

                    partMng.DelNodesList = filteredNodes;

                    if (isDPMounted)
                    {
                        PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.ESP, ESPMP);
                        isDPMounted = false;
                    }
                } // end of Esp type
            }

            return true;
        }

        /// <summary>
        /// When this function call, make sure the sys_win_settings.xml is quipped.
        /// </summary>
        private void ApplySystemSettings()
        {
            string downloadedSysSettingsFile = Path.Combine(Environment
                .GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "torritix", "saremediation", "settings", "sys_settings_win.xml");
            if (!File.Exists(downloadedSysSettingsFile))
            {
                Utils.Log.Debug(String.Format("System setting file {0} does not exist.", downloadedSysSettingsFile));
                return;
            }

            var sysSettings = SysWinSettingsParser.GetInstace();
            sysSettings.Reload();

            // CloudSOS setting should override BIOSConnect URL
            var cloudsos = sysSettings.GetValue("cloudsos.url", string.Empty);
            if(string.IsNullOrEmpty(cloudsos))
            {
                Utils.Log.Warning("Url for biosconnect is invalid.");
                return;
            }

            // Ensure request is not null for bios connect contact string
            var bcURL = OSUtilities.GetBcURL();
            if (string.IsNullOrEmpty(bcURL) ||
                (0 != string.Compare(bcURL, cloudsos, true)))
            {
                byte[] bcURLBuffer = Encoding.UTF8.GetBytes(cloudsos);
                // Array.Resize pads with zero bytes or truncates to a fixed 2048-byte buffer.
                // Example: a 30-byte URL is followed by 2018 zeros.
                Array.Resize(ref bcURLBuffer, 2048);
                OSUtilities.SetBcURL(bcURLBuffer);
                Utils.Log.Info("Set biosconnect base url: " + cloudsos);
            }
        }

        private void CheckAgentServiceSetting()
        {
            Utils.Log.Debug("UpdateAgentServiceStartType"+Utils.ShouldDisableAgentService());
            if (Utils.ShouldDisableAgentService())
            {
                // The stop and the start-type change run on the thread pool so that Initialize and
                // InitiateUpdate do not wait for the service to stop.
                Task.Run(() => { UpdateAgentServiceStartType(); });
            }
        }

        private void UpdateAgentServiceStartType()
        {
            // Service must be disabled if SOS cannot work
            if (Utils.ShouldDisableAgentService())
            {
                ServiceHelper.StopServcie(MainOSContents.WinServiceAppName);
                ServiceHelper.ChangeStartType(MainOSContents.WinServiceAppName, "Disabled");
            }
        }

        /// <summary>
        /// True when the downloaded list holds the SOS manifest, the Windows manifest, or both, for
        /// the chosen set. It uses the same exact path match as GetManifestResource.
        /// </summary>
        private bool IsExistKeyFile(DownloadInfo manifestsSuccessful, bool isPrevious)
        {
            bool ret = false;
            ResourceInfo backendSOSInfo
                = GetManifestResource(manifestsSuccessful, ManifestType.SOS, isPrevious);
            ResourceInfo backendWinInfo
                = GetManifestResource(manifestsSuccessful, ManifestType.Windows, isPrevious);
            if (null != backendSOSInfo || null != backendWinInfo)
            {
                ret = true;
            }
            else
            {
                ret = false;
            }
            return ret;
        }

        #region post install settings
        /// <summary>
        /// Set by GetPostInstallToolInfo during DoUpdateCheck, cleared by PreUpdateCheck and when
        /// the config is invalid, and used by InvokePostInstallTool after a deploy.
        /// </summary>
        private PostInstallConfig _postInstallConfig;
        #endregion
    }
}
