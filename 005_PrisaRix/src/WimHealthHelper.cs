/*
 * Singleton that, on a timer, restores a partition's target WIM from its downloaded "ready" copy
 * when the target is missing. The constructor reads the interval from settings, decides whether
 * the SOS and WRE partitions need checking, and enables checks; ticks begin only after Start. Each
 * tick is skipped while checks are disabled or one is still running; otherwise each enabled
 * partition is mounted at a shared recovery folder, the missing target is rebuilt by copying the
 * ready file, which is then deleted, and the partition is unmounted. DisableWimHealthCheck,
 * IsInProgress and Dispose let other code pause, observe and stop the checks.
 */
using DorviNor;
using System;
using System.IO;
using System.Threading;
using System.Timers;
using utilities;

namespace PrisaRix
{
    /// <summary>
    /// WIM heath check helper to recover the target WIM if 'wim_ready.cab' has been sucessfully downloaded, but 'wim_target.cab' has been improperly replaced.
    /// This might happend to cut off during throttling or produce unexpected process eg. Ctrl+C.
    /// </summary>
    public class WimHealthHelper : IDisposable
    {
        #region All Static APIs, readers should always use these APIs
        static private readonly object syncLock = new object();
        private static WimHealthHelper instance;
        /// <summary>
        /// One mount point shared by both partitions; WimHealthCheck runs them one after another,
        /// and each Check unmounts before returning.
        /// </summary>
        private static string wimRecoveryMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "recovery");
        #endregion

        #region Member variables

        private System.Timers.Timer _timer;
        private bool checkSos;
        private bool checkWre;
        /// <summary>
        /// Kept as 0/1 ints so they can be written with Interlocked.Exchange.
        /// </summary>
        private int _isDisabled;
        private int _isInProgress;

        #endregion

        /// <summary>
        /// Get single instance of WimHealthHelper
        /// </summary>
        /// <returns></returns>
        public static WimHealthHelper GetInstance()
        {
            // Double-checked locking: the inner test stops two threads that both saw null from
            // creating two instances.
            if (instance == null)
            {
                lock (syncLock)
                {
                    if (instance == null)
                    {
                        instance = new WimHealthHelper();
                    }
                }

            }
            return instance;
        }

        //default interval 30 minutes, in milliseconds
        private int interval = 1800 * 1000;

        /// <summary>
        /// Constructor
        /// </summary>
        private WimHealthHelper()
        {
            //initial loading configuration
            LoadConfiguration();
            
            _timer = new System.Timers.Timer();
            _timer.Interval = interval;
            _timer.Elapsed += _timer_Elapsed;
            // Decided once at construction; a partition found missing here is never checked later.
            checkSos = PartitionHelper.IsTorritixSupportPartitionExist(SOSProfile.dsp_wim_check_paths);
            checkWre = PartitionHelper.IsWinREPartitionExist(SOSProfile.wre_wim_check_paths);
            DisableWimHealthCheck(false);
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Skips this tick when checks are disabled or a previous tick's check has not
            // finished, since the timer keeps firing on its interval.
            bool busy = Convert.ToBoolean(_isDisabled) || Convert.ToBoolean(_isInProgress);
            if (busy)
            {
                return;
            }
            try
            {
                Interlocked.Exchange(ref _isInProgress, 1);
                WimHealthCheck();
            }
            catch (Exception exp)
            {
                Utils.Log.Error(string.Format("_timer_Elapsed throw exception {0}", exp.Message));
            }
            finally
            {
                Interlocked.Exchange(ref _isInProgress, 0);
            }
        }

        /// <summary>
        /// start to execute health check
        /// </summary>
        public void Start()
        {
            _timer.Start();
        }

        /// <summary>
        /// Load Configuration values
        /// </summary>
        private void LoadConfiguration()
        {
            //load interval value from settings
            int configInterval = ((SysSettingsParser)SysWinSettingsParser.GetInstace()).GetIntValue("wimhealthcheck.interval", -1);
            if (configInterval > 0)
            {
                // The setting is in minutes, e.g. 15 becomes 900,000 ms; absent (-1), zero or
                // negative values keep the default.
                interval = configInterval * 60 * 1000;
                Utils.Log.Info(string.Format("Loaded {0} interval value from setting for wim health check", configInterval));
            }
        }

        /// <summary>
        /// Wim Health Check
        /// </summary>
        private void WimHealthCheck()
        {
            // if SOS or WINRE exist
            if (checkSos)
            {
                this.Check(WimScanner.SosWimReadyFullPath, PartitionHelper.CompID.SOS);
            }

            if (checkWre)
            {
                this.Check(WimScanner.WreWimReadyFullPath, PartitionHelper.CompID.WRE);
            }
        }

        private void Check(string readyPath, PartitionHelper.CompID partitionID)
        {
            string targetWimFullPath = string.Empty;
            try
            {
                // No ready file means nothing to recover; the finally still asks to unmount this
                // partition.
                if (!File.Exists(readyPath))
                {
                    return;
                }

                // Only SOS and WRE are handled; each mounts its partition at wimRecoveryMP and
                // points at its WIM relative path there.
                switch (partitionID)
                {
                    case PartitionHelper.CompID.SOS:
                        PartitionHelper.mount_dellsupport(wimRecoveryMP, null, true, SOSProfile.dsp_wim_check_paths);
                        targetWimFullPath = Path.Combine(wimRecoveryMP, WimScanner.SosWimRelPath);
                        break;
                    case PartitionHelper.CompID.WRE:
                        PartitionHelper.mount_wre(wimRecoveryMP, SOSProfile.wre_wim_check_paths);
                        targetWimFullPath = Path.Combine(wimRecoveryMP, WimScanner.WreWimRelPath);
                        break;                   
                }

                //check health
                if (!File.Exists(targetWimFullPath))
                {
                    if (File.Exists(readyPath))
                    {
                        // If the copy fails the ready file is kept so a later tick can retry; if
                        // the copy works but deletion fails, nothing is logged and the ready file
                        // stays.
                        if (!FileUtils.CopyFileQuietly(readyPath, targetWimFullPath))
                        {
                            Utils.Log.Warning(string.Format("Failed to recover target wim {0}", targetWimFullPath));
                        }
                        else
                        {
                            if (FileUtils.DeleteFileQuietly(readyPath))
                            {
                                Utils.Log.Info(string.Format("Recovered target wim: {0} and deleted ready wim {1}", targetWimFullPath, readyPath));
                            }
                        }
                    }
                    else
                    {
                        Utils.Log.Fatal(string.Format("No ready wim found to recovery: {0}", targetWimFullPath));
                    }
                }

                return;
            }
            catch (Exception exp)
            {
                Utils.Log.Fatal(string.Format("Failed to run health check target wim {0} - {1}", targetWimFullPath, exp.Message));
            }
            finally
            {
                // Runs on every exit path, including early return and exceptions, so the shared
                // mount point is freed before the next partition or tick.
                PartitionHelper.TryUnmountPartition(partitionID, wimRecoveryMP);
            }
        }

        /// <summary>
        /// Disable Wim Health Check
        /// </summary>
        /// <param name="disabled"></param>
        public void DisableWimHealthCheck(bool disabled)
        {
            // Takes effect on the next tick; a check already running is not interrupted.
            Interlocked.Exchange(ref _isDisabled, Convert.ToInt32(disabled));
            Utils.Log.Info(string.Format("wim health check is {0}", disabled ? "disabled" : "enabled"));
        }

        /// <summary>
        /// Check wheater health check is in progress
        /// </summary>
        /// <returns></returns>
        public bool IsInProgress()
        {
            return Convert.ToBoolean(_isInProgress);
        }

        #region IDisposable members

        public void Dispose()
        {
            try
            {
                // Stopping before disposing prevents further ticks; exceptions are logged, not
                // thrown.
                _timer?.Stop();
                _timer?.Dispose();
            }
            catch (Exception exp)
            {
                Utils.Log.Fatal("aborting wim health check exception" + exp.Message);
            }
        }

        #endregion
    }

}
