/*
 * Gathers system, update and partition state and turns each finding into a telemetry event. A
 * caller gets the shared instance from GetInstance and calls Init, which takes a machine-wide
 * named mutex, mounts the SOS and ESP partitions and picks the event file paths. CommonEvent then
 * runs every check in a fixed order, and each check hands its result to the Telemetry singleton
 * through GenerateEvent. The mailbox singleton holds the last reported diagnostics log number and
 * repair session ID, and the checks write those back so the same item is not posted twice. Stop
 * and WaitToStop end the session: the event manager is stopped, the mutex is released, and Dispose
 * unmounts the partitions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Management;
using DorviNor;
using utilities;
using Mailbox;

namespace Excal.Telemetry
{
    /// <summary>
    /// Meant to be used as a process-wide singleton through GetInstance. The init flag, the
    /// instance, the mount points and the mailbox are all static, so every instance shares them.
    /// </summary>
    public class TelemetryService : IDisposable
    {
        /// <summary>
        /// Set only by a successful Init. MainfestUpdateFailed, PostTooManyUpdatesEvent and
        /// CommonEvent return at once while it is false. Because it is static, a later failing Init
        /// does not clear an earlier success.
        /// </summary>
        private static bool init = false;
        /// <summary>
        /// Created lazily by GetInstance. Stop and WaitToStop do nothing while it is null, and they
        /// act on this instance's telemetry rather than on the caller's.
        /// </summary>
        private static TelemetryService instance = null;
        private static object syncLock = new object();
        public static string _dellsupport_mp = System.IO.Path.Combine(MainOSContents.ExcaliburDataFolder, "dellsupport");
        /// <summary>
        /// Init sets this to null when the ESP mount fails. Later readers such as DiagsLogReader,
        /// telemetry.Init and Dispose then receive null instead of an unmounted path.
        /// </summary>
        public static string _esp_mp = System.IO.Path.Combine(MainOSContents.ExcaliburDataFolder, "esp");
        public Telemetry telemetry = null;
        /// <summary>
        /// Stays "unknown" unless Init ran with telemetry enabled and completed telemetry.Init.
        /// CheckSOSEnablement puts this value into its SosSatus event.
        /// </summary>
        public string EpsaVersion = "unknown";
        public string EventPath = null;
        public string EventBackupPath = null;
        /// <summary>
        /// The Global\ prefix makes the mutex visible across all sessions on the machine, so only
        /// one process at a time gets past the wait in Init.
        /// </summary>
        private static string szFMMutexName = @"Global\{Telemetry-35C3408D-717A-4BFF-9BC6-FF5DDB803716-sU%$@*G13}";
        private System.Threading.Mutex mtx = null;
        private static MainMailBox _mailbox = null;

        public TelemetryService()
        {
            telemetry = Telemetry.GetInstance();
        }

        public bool Init(string eventName, string Comp, string version, bool isTelemetryEnabled = true)
        {
            // The mutex is created unowned, and WaitOne blocks until any other holder releases it.
            // An exception such as AbandonedMutexException, thrown when the previous owner exited
            // without releasing, is only logged, and Init continues. In the abandoned case the
            // mutex is still acquired.
            mtx = new Mutex(false, szFMMutexName);
            Utils.Log.Info("Try to Get Right TelemetryUtility Start, only one user");
            try
            {
    	        mtx.WaitOne();
            }
            catch(Exception e)
            {
                Utils.Log.Error(string.Format("Try to Get Right TelemetryUtility exception: {0}", e.Message));
            }
            Utils.Log.Info("Get Right TelemetryUtility Start");
            // These are static fields on ExcalEvent, so the component name and version apply to
            // the whole process. They are set before any event is built.
            ExcalEvent.InVokerName = Comp;
            ExcalEvent.InVokerVersion = version;
            _mailbox = MainMailBox.GetInstance();
            // Both mount attempts run on every Init, whether or not telemetry is enabled. Their
            // results decide the event paths and whether the ESP mount point is kept.
            bool isDsMounted = PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, _dellsupport_mp);
            bool isESPMounted = PartitionHelper.TryMountPartition(PartitionHelper.CompID.ESP, _esp_mp);
            if (!isESPMounted)
            {
                _esp_mp = null;
            }
            // When the SOS partition is not mounted, the event file falls back to the local
            // telemetry folder. EventPath then equals EventBackupPath.
            if (!isDsMounted)
            {
                EventPath = Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, eventName);
            }
            else
            {
                EventPath = Path.Combine(_dellsupport_mp, eventName);
            }
            EventBackupPath = Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, eventName);
            try
            {
                telemetry = Telemetry.GetInstance();
                if (isTelemetryEnabled)
                {
                    // Only the parent folders are created, because eventName may contain
                    // subfolders. The event file itself is left to telemetry.Init.
                    if (!Directory.Exists(Path.GetDirectoryName(EventPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(EventPath));
                    }
                    if (!Directory.Exists(Path.GetDirectoryName(EventBackupPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(EventBackupPath));
                    }
                    telemetry.Init(EventPath, EventBackupPath, TelemetryPathInfo.last_Event_fullpath_mainos, _esp_mp);
                    EpsaVersion = Telemetry.GetInstance().EpsaVersion;
                }
                else
                {
                    // The disabled path still passes both event paths but no last-event path and
                    // no ESP mount point, and it never reads EpsaVersion.
                    telemetry.DisableTelemetry(EventPath, EventBackupPath, null, null);
                }
                // Reached in both the enabled and the disabled branch. Any exception above skips
                // it, so the return value reports whether setup finished in this call or in an
                // earlier one.
                init = true;
            }
            catch (Exception e)
            {
                Utils.Log.Error("TelemetryService.Init excecption: " + e);
            }
            return init;
        }

        /// <summary>
        /// Decides whether the current diagnostics log is newer than the one last recorded in the
        /// mailbox. It returns true when the mailbox holds no number, or when the mailbox number is
        /// numerically smaller. For example, a mailbox value of "12" and a log value of "15" give
        /// true, while "15" and "15" give false.
        /// </summary>
        private bool needUpdateDiagsLog(DiagsLog dlog)
        {
            try
            {
                Utils.Log.Info(string.Format("TelemetryService.needUpdateDiagsLog():DiagsLog=[{0}]",
                                                dlog == null ? "NULL" : dlog.ToString()));
                // A null log, or a log number that is empty or whitespace, means there is nothing
                // to report. The method returns false before the mailbox is read.
                if (dlog == null || string.IsNullOrEmpty(dlog.LogNum) || string.IsNullOrWhiteSpace(dlog.LogNum))
                    return false;
                string szLogNumInBroker = null;
                if (_mailbox == null)
                {
                    utilities.Utils.Log.Warning("_mailbox is null exit");
                }
                else
                {
                    szLogNumInBroker = _mailbox.GetDiagsLogNumber();
                }
                Utils.Log.Info(string.Format("TelemetryService.needUpdateDiagsLog():Diags.LogNum={0}，MailBoxLogNum={1}", dlog.LogNum, szLogNumInBroker));
                // When the mailbox is null the stored number stays null, so any valid log counts
                // as new. A non-numeric value on either side makes Convert.ToInt32 throw
                // FormatException; the catch below turns that into false.
                if (string.IsNullOrEmpty(szLogNumInBroker) ||
                    (!string.IsNullOrEmpty(szLogNumInBroker) &&
                        Convert.ToInt32(szLogNumInBroker) < Convert.ToInt32(dlog.LogNum)))
                    return true;
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception on checking Diags log number: {0}", e.Message));
            }
            return false;
        }

        /// <summary>
        /// Reads the current diagnostics log from the ESP mount point, which is null when ESP did
        /// not mount. A newer log is posted as an AgentApp event, and its number is stored in the
        /// mailbox so the next run compares against it.
        /// </summary>
        private void ProcessDiagsLog()
        {
            Utils.Log.Info(string.Format("TelemetryService.ProcessDiagsLog()"));
            try
            {
                DiagsLogReader dr = new DiagsLogReader(_esp_mp);
                bool needUpdateDiagLog = needUpdateDiagsLog(dr.Current);
                Utils.Log.Info(string.Format("TelemetryService.needUpdateDiagsLog(): {0}", needUpdateDiagLog));
                if (needUpdateDiagLog)
                {
                    if (dr.Current != null)
                    {
                        telemetry.GenerateEvent(new Excal.Telemetry.AgentApp(dr.Current));
                    }
                    if (_mailbox == null)
                    {
                        utilities.Utils.Log.Warning("_mailbox is null exit");
                    }
                    else
                    {
                        // The number is stored only after the event is generated. If GenerateEvent
                        // throws, the catch skips this line, and the same log is seen as new on
                        // the next run.
                        _mailbox.SetDiagsLogNumber(dr.Current.LogNum);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception on processing Diags log: {0}", e.Message));
            }
        }

        /**
         * This method uses the info form driver to get the SOS status, and note the telemetry
         **/
        private void CheckSOSEnablement()
        {
            Utils.Log.Info(string.Format("TelemetryService.CheckSOSEnableState()"));
            try
            {
                // The reason value is derived only from this boolean: true maps to
                // SOS_ENABLED_IN_BIOS and false to SOS_DISABLED_IN_BIOS.
                var sosEnabled = DiagDriverBridge.Instance.IsSosEnabled();
                Utils.Log.Info(string.Format("TelemetryService.CheckSOSEnableState(): IsSosEnabled={0}", sosEnabled));

                SosSatus.Reason reasonValue;
                if (sosEnabled)
                {
                    reasonValue = SosSatus.Reason.SOS_ENABLED_IN_BIOS;
                }
                else
                {
                    reasonValue = SosSatus.Reason.SOS_DISABLED_IN_BIOS;
                }

                telemetry.GenerateEvent(new SosSatus(sosEnabled, reasonValue, EpsaVersion));
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception on checking SOS enablement: {0}", e.Message));
            }
        }

        /// <summary>
        /// Posts five heartbeat events, one each for the agent, BIOS, Windows, PrisaRix and ePSA.
        /// Each event carries the value from GetDUVersion(null) as its second version. If any
        /// version query throws, no event is posted. If GenerateEvent throws partway through, the
        /// earlier heartbeats have already been sent.
        /// </summary>
        private void CheckComponentVersion()
        {
            Utils.Log.Info(string.Format("TelemetryService.CheckComponentVersion()"));
            try
            {
                string DsVer = SystemInfo.GetDUVersion(null);
                string BiosVer = SystemInfo.GetBiosVersion();
                // Joins the OS name and version with a pipe, giving a value of the form
                // "Name|Version".
                string OsVer = String.Format("{0}|{1}", SystemInfo.GetOSFriendlyName(), SystemInfo.GetOsVer());
                string epsaVer = OSUtilities.GetEPSAVersion();
                string AgentVer = SystemInfo.GetDUVersion(MainOSContents.WinServiceAppName);
                string SOSAppVer = OSUtilities.GetMainSOSVersion();

                telemetry.GenerateEvent(new MailboxHeartbeat(MailboxHeartbeat.Component.Agent, AgentVer, DsVer, SOSAppVer));
                telemetry.GenerateEvent(new MailboxHeartbeat(MailboxHeartbeat.Component.BIOS, BiosVer, DsVer, ""));
                telemetry.GenerateEvent(new MailboxHeartbeat(MailboxHeartbeat.Component.Windows, OsVer, DsVer, ""));
                telemetry.GenerateEvent(new MailboxHeartbeat(MailboxHeartbeat.Component.PrisaRix, DsVer, DsVer, ""));
                telemetry.GenerateEvent(new MailboxHeartbeat(MailboxHeartbeat.Component.ePSA, epsaVer, DsVer, ""));
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception on checking component versions: {0}", e));
            }
        }

        /// <summary>
        /// Splits local administrators into Microsoft-account and local counts. An MSA name that
        /// also appears in the local admin list counts as a Microsoft-account admin, and the
        /// remaining local admins count as local. For example, local admins [A,B,C] and MSA names
        /// [B,D] give msAccountCount=1 and localAccountCount=2.
        /// </summary>
        private static void GetCountsOfAdminAccounts(out int localAccountCount, out int msAccountCount, out bool getSuccess)
        {
            Utils.Log.Info(string.Format("TelemetryService.GetCountsOfAdminAccounts()"));
            localAccountCount = 0;
            msAccountCount = 0;
            List<String> msAdminNames = new List<string>();
            bool msGot = AccountUtils.GetAllMSAAccountNames(out msAdminNames);
            List<string> localAdminNames;
            bool localGot = AccountUtils.GetAllLocalAdminAccountNames(out localAdminNames);
            int msAdminCount_elevated = 0;
            foreach (var msAdmin in msAdminNames)
            {
                if (localAdminNames.Contains(msAdmin))
                    msAdminCount_elevated++;
            }
            // The counts are computed even when a query failed. The caller learns of the failure
            // only through getSuccess, which is true only when both queries report success.
            localAccountCount = localAdminNames.Count - msAdminCount_elevated;
            msAccountCount = msAdminCount_elevated;
            getSuccess = false;
            if (msGot && localGot)
                getSuccess = true;
        }

        /// <summary>
        /// Counts mailbox users whose SOS role is Admin, split by account type. Both counts stay 0
        /// when the mailbox field is null or GetWindowsUsers returns null.
        /// </summary>
        private static void QueryMailboxAdmin(out int mbLac, out int mbMac)
        {
            Utils.Log.Info(string.Format("TelemetryService.QueryMailboxAdmin()"));
            List<Mailbox.WindowsUserSettings> winUsers = null;
            if (_mailbox == null)
            {
                utilities.Utils.Log.Warning("_mailbox is null exit");
            }
            else
            {
                winUsers = Mailbox.MainMailBox.GetInstance().GetWindowsUsers();
            }
            mbLac = mbMac = 0;
            if (winUsers != null)
            {
                foreach (var wu in winUsers)
                {
                    // Only users whose SOS role is Admin are counted. Account types other than
                    // local and Microsoft are ignored.
                    if (Mailbox.UserRole.Admin != wu.SOSRole)
                        continue;
                    switch (wu.GetAcctType())
                    {
                        case Mailbox.AccountType.Local:
                            mbLac++;
                            break;
                        case Mailbox.AccountType.MSA:
                            mbMac++;
                            break;
                    }
                }
            }
        }

        /*
         * post event account count
         */
        public void PostAccountSummary()
        {

            Utils.Log.Info(string.Format("TelemetryService.PostAccountSummary()"));

            try
            {
                int localAdminCount = 0;
                int msAdminCount = 0;
                int MbLocalAdminCount = 0;
                int MbMSAAdminCount = 0;
                bool getLocalUserResult = false;

                // Builds one AccountSummary event from two views of the same machine:
                // administrators as the OS reports them and administrators as the mailbox records
                // them.
                GetCountsOfAdminAccounts(out localAdminCount, out msAdminCount, out getLocalUserResult);
                QueryMailboxAdmin(out MbLocalAdminCount, out MbMSAAdminCount);
                Utils.Log.Info(string.Format("LocalAdm={0}, MSAAdm={1}, MBLocalAdm={2}, MBMSAAdm={3}, GetLocalUserResult={4}",
                    localAdminCount, msAdminCount, MbLocalAdminCount, MbMSAAdminCount, getLocalUserResult));

                AccountSummary evt = new AccountSummary(localAdminCount, msAdminCount,
                    MbLocalAdminCount, MbMSAAdminCount, getLocalUserResult);
                telemetry.GenerateEvent(evt);
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception on posting account summary event: {0}", e.Message));
            }
        }


        /// <summary>
        /// Reports a recorded update failure once. The file must have at least two lines, and the
        /// second line is passed to the event before the first. The file is deleted only after the
        /// event is generated, so a file with fewer lines is logged and left in place.
        /// </summary>
        public void MainfestUpdateFailed()
        {
            if (!init)
            {
               Utils.Log.Info(string.Format("TelemetryService.MainfestUpdateFailed() Init false return"));
               return;
            }
            Utils.Log.Info(string.Format("TelemetryService.MainfestUpdateFailed()"));
            List<string> strUpdateFailures = Txt_Utils.ReadAllLines(MainOSContents.LocalUpdateFailedTxt);
            if(strUpdateFailures == null)
            {
                Utils.Log.Info("File not exist: " + MainOSContents.LocalUpdateFailedTxt);
                return;
            }
            if(strUpdateFailures.Count >= 2)
            {
                telemetry.GenerateEvent(new EventUpdateFailed(strUpdateFailures[1].ToString(), strUpdateFailures[0].ToString()));
                Txt_Utils.DeleteTxt(MainOSContents.LocalUpdateFailedTxt);
            }
            else{
                Utils.Log.Error("File Content error: " + MainOSContents.LocalUpdateFailedTxt);
                return;
            }
        }

        /// <summary>
        /// Reads the record of repeated update attempts. The expected lines are, in order, the
        /// manifest ID, package name, attempt count and update ID. With fewer than four lines,
        /// every field keeps its default. The file is deleted after posting even when defaults were
        /// used.
        /// </summary>
        public void PostTooManyUpdatesEvent()
        {
            if (!init)
            {
                Utils.Log.Info(string.Format("ManifestMultiUpdated Init false return"));
                return;
            }
            if (!File.Exists(MainOSContents.LocalMultiUpdateTxt))
            {
                Utils.Log.Error("ManifestMultiUpdated: record file missed");
                return;
            }
            Utils.Log.Info("PostTooManyUpdatesEvent");
            try
            {
                string updateID = "null";
                string manifestID = "unknown";
                string pkgName = "NA";
                string attemptsTimes = "0";

                List<string> strUpdate = Txt_Utils.ReadAllLines(MainOSContents.LocalMultiUpdateTxt);
                if(strUpdate != null && strUpdate.Count > 3)
                {
                    manifestID = strUpdate[0];
                    pkgName = strUpdate[1];
                    attemptsTimes = strUpdate[2];
                    updateID = strUpdate[3];
                }
                // Only the manifest ID and package name fall back to defaults when empty. An empty
                // attempt count or update ID read from the file is posted as is.
                if (string.IsNullOrEmpty(manifestID))
                {
                    manifestID = "unknown";
                }
                if (string.IsNullOrEmpty(pkgName))
                {
                    pkgName = "NA";
                }
                telemetry.GenerateEvent(new EventUpaterAttemptsTooMany(manifestID, attemptsTimes, updateID, pkgName));
                Txt_Utils.DeleteTxt(MainOSContents.LocalMultiUpdateTxt);
            }
            catch (Exception e)
            {
                Utils.Log.Error("Exception:" + e);
            }
        }

        /// <summary>
        /// Builds one event from the SOS partition status, the recovery partition status and the
        /// BIOS capability check. This method and its caller have no try block around the BIOS
        /// check or GenerateEvent.
        /// </summary>
        protected void SendPartitionSummary()
        {
            Utils.Log.Info(string.Format("TelemetryService.SendPartitionSummary()"));
            PartititonSummary.Status wreStatus = PartititonSummary.Status.Missing;
            PartititonSummary.Status sosStatus = PartititonSummary.Status.Missing;

            CheckDellsupportStatus(out sosStatus);
            CheckWreStatus(out wreStatus);

            bool dfemAvailable = UpdateChecker.isExcaliburCapableBIOS();

            telemetry.GenerateEvent(new PartititonSummary(sosStatus, wreStatus, dfemAvailable));
        }

        /// <summary>
        /// The status stays Missing unless the SOS boot image is reported available. In that case
        /// it is Good when sources/sos.wim exists under the SOS mount point, and Mountable when it
        /// does not.
        /// </summary>
        private static void CheckDellsupportStatus(out PartititonSummary.Status sosStatus)
        {
            Utils.Log.Info(string.Format("TelemetryService.CheckDellsupportStatus()"));
            sosStatus = PartititonSummary.Status.Missing;
            bool isSosImgAvailable = PartitionHelper.IsSOSBootWimAvaialable();

            if (_dellsupport_mp == null)
            {
                sosStatus = PartititonSummary.Status.Missing;
            }
            else if (isSosImgAvailable)
            {
                try
                {
                    sosStatus = PartititonSummary.Status.Good;
                    string sosImg = System.IO.Path.Combine(_dellsupport_mp, "sources/sos.wim");
                    if (!System.IO.File.Exists(sosImg))
                    {
                        Utils.Log.Info(string.Format("{0} not found", sosImg));
                        sosStatus = PartititonSummary.Status.Mountable;
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Error(string.Format("Exception on checking DELLSUPPORT partition: {0}", e.Message));
                }
            }
        }

        /// <summary>
        /// Finds the partition labelled WINRETOOLS, mounts it under the data folder and checks for
        /// recovery\windowsre\winre.wim. The status is Missing when the partition is not found or
        /// will not mount, Good when the image exists and Mountable when it does not.
        /// </summary>
        private static void CheckWreStatus(out PartititonSummary.Status wreStatus)
        {
            Utils.Log.Info(string.Format("TelemetryService.CheckWinreStatus()"));
            wreStatus = PartititonSummary.Status.Missing;

            try
            {
                ManagementObject WRETOOLS = PartitionHelper.find_by_label("WINRETOOLS");
                if (WRETOOLS == null)
                {
                    wreStatus = PartititonSummary.Status.Missing;
                    return;
                }
                string WRETOOLS_mp = System.IO.Path.Combine(MainOSContents.ExcaliburDataFolder, "winre");
                string winreImg = System.IO.Path.Combine(WRETOOLS_mp, @"recovery\windowsre\winre.wim");
                bool success = PartitionHelper.TryMountWREPartion(WRETOOLS_mp);
                Utils.Log.Info(string.Format("PartitionHelper.TryMountPartition(): {0}", success));
                if (!success)
                {
                    wreStatus = PartititonSummary.Status.Missing;
                    return;
                }

                if (!System.IO.File.Exists(winreImg))
                {
                    Utils.Log.Info(string.Format("{0} not found", winreImg));
                    wreStatus = PartititonSummary.Status.Mountable;
                }
                else
                {
                    wreStatus = PartititonSummary.Status.Good;
                }
                // Unmounting happens only on the path that mounted the partition. The early
                // returns above exit before any mount was made.
                success = PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.WRE, WRETOOLS_mp);
                Utils.Log.Info(string.Format("PartitionHelper.TryUnmountPartition(): {0}", success));
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception on checking WINRE partition: {0}", e.Message));
            }
        }
        
        /// <summary>
        /// Looks for a failed-restore log, on the SOS partition when the test link mounts and
        /// otherwise at the OEM log path. It posts the General section's Status, DATE, Version,
        /// Engine and ErrorCode values, each defaulting to "". Nothing in this method removes or
        /// marks the log.
        /// </summary>
        protected void DDRERestoreCheck()
        {
            Utils.Log.Info(string.Format("TelemetryService.DDRERestoreCheck()"));
            string RestoreStatus = null;
            string ddre = null;
            string tmplog = null;

            bool isDellsupportLinked = PartitionHelper.TestMountPartition(PartitionHelper.CompID.SOS,
                System.IO.Path.Combine(MainOSContents.ExcaliburDataFolder, DorviNor.MainOSContents.ExcaliburTorritixSupportTestlink));
            if (isDellsupportLinked)
            {
                ddre = Path.Combine(_dellsupport_mp, SOSContents.DDRERestoreFailedLog);
                if (File.Exists(ddre))
                    tmplog = ddre;
            }
            else
            {
                if (File.Exists(MainOSContents.DDRERestoreFailedOEMLog))
                    tmplog = MainOSContents.DDRERestoreFailedOEMLog;
            }

            if (tmplog == null)
            {
                // Reached when neither log file exists. When the SOS partition was not linked,
                // ddre is still null, and the message shows an empty first path.
                Utils.Log.Info(String.Format("File not exist:{0},{1} ", ddre, MainOSContents.DDRERestoreFailedOEMLog));
                return;
            }
            Utils.Log.Info(string.Format("File path exist: {0}", tmplog));
            RestoreStatus = InIOperateUtils.INIGetStringValue(tmplog, "General", "Status", "");
            string Date = InIOperateUtils.INIGetStringValue(tmplog, "General", "DATE", "");
            string Version = InIOperateUtils.INIGetStringValue(tmplog, "General", "Version", "");
            string Engine = InIOperateUtils.INIGetStringValue(tmplog, "General", "Engine", "");
            string ErrorCode = InIOperateUtils.INIGetStringValue(tmplog, "General", "ErrorCode", "");

            telemetry.GenerateEvent(new DDRERestoreFailed(RestoreStatus, Date, Version, Engine, ErrorCode));
        }

        /// <summary>
        /// Posts a passed OS repair once per repair session ID. For example, with a last passed ID
        /// of 4, a current ID of 5 and a status of Passed, 5 is stored and an event is sent. On the
        /// next run 5 equals 5, so nothing is sent.
        /// </summary>
        protected void DoOSRepairCheck()
        {
            try
            {
                Utils.Log.Info("Enter to OS Repair Check");
                if (_mailbox == null)
                {
                    utilities.Utils.Log.Warning("_mailbox is null exit");
                }
                else
                {
                    uint lastPassedRepairSessionID = _mailbox.GetLastPassedRepairSessionID();
                    uint repairSessionID = _mailbox.GetSOSRepairSessionID();

                    Utils.Log.Info("lastPassedRepairSessionID :" + lastPassedRepairSessionID);
                    Utils.Log.Info("repairSessionID :" + repairSessionID);
                    Utils.Log.Info("SOSRepairStatus :" + _mailbox.GetSOSRepairStatus());

                    if (_mailbox.GetSOSRepairStatus() == Mailbox.SosRepairStatus.Passed)
                    {
                        if (lastPassedRepairSessionID != repairSessionID)
                        {
                            Utils.Log.Debug("Change lastPassedRepairSessionID as " + repairSessionID);
                            // The session ID is saved before the event is built. A failure while
                            // generating the event therefore still stops the same session from
                            // being reported again.
                            _mailbox.SetLastPassedSOSRepairSessionID(repairSessionID);

                            // The event records the current culture name and the English name of
                            // the current region. It is also saved to history as well as posted.
                            OSRepaireEvent osr = new OSRepaireEvent(OSRepaireEvent.Status.Passed, OSRepaireEvent.RepairResult.COMPLETE, System.Globalization.CultureInfo.CurrentCulture.TextInfo.CultureName, System.Globalization.RegionInfo.CurrentRegion.EnglishName);
                            telemetry.GenerateEvent(osr);
                            telemetry.SaveEventToHistory(osr);
                        }
                    }
                }
                Utils.Log.Info("Exit for OS Repair Check");
            }
            catch (Exception e)
            {
                Utils.Log.Error("DoOSRepairCheck occur error: " + e.Message);
            }
        }
        /// <summary>
        /// Posts the domain admin count. Any exception from the query or the event is logged and
        /// swallowed.
        /// </summary>
        protected void PostADAdminCount()
        {
            try
            {
                int adminCount = OSUtilities.ListDomainAdminCount();
                telemetry.GenerateEvent(new ADAcountEvent(adminCount));
            }
            catch (Exception e)
            {
                Utils.Log.Error("PostADAdminCount " + e);
            }
        }

        /// <summary>
        /// Runs every check once, in this order, after a successful Init. Most steps catch their
        /// own exceptions. SendPartitionSummary, MainfestUpdateFailed and DDRERestoreCheck have no
        /// try block around their whole body, so an exception escaping one of them leaves this
        /// method and skips the later steps.
        /// </summary>
        public void CommonEvent()
        {
            if (!init)
            {
                Utils.Log.Info(string.Format("TelemetryService.MainfestUpdateFailed() Init false return"));
                return;
            }

            ProcessDiagsLog();
            SendPartitionSummary();
            CheckSOSEnablement();
            CheckComponentVersion();
            MainfestUpdateFailed();
            DDRERestoreCheck();
            PostAccountSummary();
            DoOSRepairCheck();
            PostTooManyUpdatesEvent();
            PostADAdminCount();
        }

        /// <summary>
        /// Polls every 100 ms until the event manager stops running, which Stop arranges, then
        /// releases the mutex and disposes. Mutex.ReleaseMutex throws when the calling thread does
        /// not own the mutex, so this must run on the thread that called Init.
        /// </summary>
        public void WaitToStop(bool saveFromUtility = false )
        {
            if (instance != null)
            {
                utilities.Utils.Log.Debug(string.Format("TelemetryService waittostop"));
                while (instance.telemetry.Agenteventmanger.Running)
                {
                    Thread.Sleep(100);
                }
                if (mtx != null)
                {
                    utilities.Utils.Log.Info(string.Format("TelemetryService mtx.ReleaseMutex()"));
                    mtx.ReleaseMutex();
                }
                // Saves the mailbox only on request, and this happens before Dispose unmounts the
                // partitions.
                if (saveFromUtility)
                    _mailbox.Save(true, true);
                Dispose();
           }
        }

        /// <summary>
        /// Only clears the event manager's Running flag. WaitToStop's loop is what waits for it to
        /// take effect.
        /// </summary>
        public void Stop()
        {
            if (instance != null)
            {
                if (instance.telemetry.Agenteventmanger != null)
                {
                    instance.telemetry.Agenteventmanger.Running = false;
                }
            }
        }

        /// <summary>
        /// Double-checked locking: the second null test inside the lock stops two threads that both
        /// saw null from each creating an instance.
        /// </summary>
        public static TelemetryService GetInstance()
        {
            if (instance == null)
            {
                lock (syncLock)
                {
                    if (instance == null)
                    {
                        instance = new TelemetryService();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// The finalizer runs the same Dispose, so the telemetry dispose and the unmounts can also
        /// run during garbage collection.
        /// </summary>
        ~TelemetryService()
        {
            Dispose();
        }

        /// <summary>
        /// Disposes the telemetry object and unmounts ESP and the SOS partition, each unmount in
        /// its own try so one failure does not skip the other. The ESP unmount is skipped when Init
        /// set its mount point to null after a failed mount.
        /// </summary>
        public void Dispose()
        {
            utilities.Utils.Log.Info(string.Format("TelemetryService Dispose ds:{0},esp:{1}", _dellsupport_mp, _esp_mp));

            if (mtx != null)
            {
                mtx = null;
            }

            if (telemetry != null)
            {
                telemetry.Dispose();
                telemetry = null;
            }

            try
            {
                if (_esp_mp != null)
                    PartitionHelper.umount_esp(_esp_mp);

            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception on unmount ESP: {0}", e.Message));
            }
            try
            {
                if (_dellsupport_mp != null)
                    PartitionHelper.umount_dellsupport(_dellsupport_mp);

            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception on unmount TorritixSupport: {0}", e.Message));
            }
        }
    }

}
