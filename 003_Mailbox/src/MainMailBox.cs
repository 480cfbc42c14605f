/*
 * Keeps one process-wide copy of the mailbox settings in memory and persists it either to flash
 * (NVRAM) as protobuf or to a local JSON file. GetInstance seeds the cipher from three hardware
 * identifiers, builds the instance and loads data from the chosen storage. The first load starts a
 * background thread that flushes changed data every 30 minutes and once more when Dispose wakes
 * it. Each setter compares the new value with the current one, and only when it differs and the
 * underlying mailbox accepts it does it raise _updateCounter through OnMailboxDataUpdated; that
 * counter is what makes later flushes write. Access to _mailbox goes through _syncObj, and a write
 * that overflows storage trims Wi-Fi entries, then Windows users, one at a time until the data
 * fits or nothing is left to remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Torritix.Excalibur.NativeWrapper;
using utilities;
using System.Diagnostics.CodeAnalysis;
using Authentication;

namespace Mailbox
{
    /// <summary>
    /// Wraps the IMailBox held in _mailbox and forwards each getter and setter to it under
    /// _syncObj. The constructor is private, so instances come only from GetInstance, which also
    /// runs the load that fills _mailbox and starts the flush thread.
    /// </summary>
    public class MainMailBox : IMailBox, IDisposable
    {
        /// <summary>
        /// Only the file name; Local_Flush_Mailbox_File_FullPath joins it to the fixed folder under
        /// the system drive.
        /// </summary>
        public static readonly string Local_Flush_Mailbox_FileName = @"mailbox.data";
        /// <summary>
        /// Prepended to each of the three hardware identifiers before they are handed to
        /// MBoxCipher.SetCryptoSeeds.
        /// </summary>
        public static readonly string cipher_seeds_prefix = "s:";
        /// <summary>
        /// The system drive root plus a fixed folder; for example,
        /// C:\temp\Torritix\SARemediation\mailbox\mailbox.data.
        /// </summary>
        public static readonly string Local_Flush_Mailbox_File_FullPath = Path.Combine(Utils.GetSystemDrive(), @"temp\Torritix\SARemediation\mailbox\" + Local_Flush_Mailbox_FileName);
        /// <summary>
        /// Becomes true after setCipherSeeds has handed the seeds to MBoxCipher, and nothing here
        /// sets it back. So after Dispose, a second GetInstance reaches setCipherSeeds, which logs
        /// and returns without reseeding.
        /// </summary>
        private static bool _hadSetCipherSeedsBeenCalled = false;
        /// <summary>
        /// Volatile for the double-checked test in GetInstance. It is assigned only after Init has
        /// finished loading, so a thread that sees it non-null gets a loaded instance. Dispose sets
        /// it back to null.
        /// </summary>
        private static volatile MainMailBox _mainmailbox = null;
        /// <summary>
        /// Static flag set to true at the end of every LoadMailboxData call, whether or not the
        /// load succeeded. The Initialized property reads it under the instance lock.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Holds the result of the most recent LoadMailboxData. FlushData refuses to write only
        /// when this is false and DiagDriverBridge is also not initialized.
        /// </summary>
        private static bool isLoadedSuccess = false;
        /// <summary>
        /// Guards creation and clearing of the singleton field only; the mailbox data itself is
        /// guarded by the per-instance _syncObj.
        /// </summary>
        private static object _syncRoot = new Object();
        private const int instance_spinlock_timeout_ms = 100;

        /// <summary>
        /// Upper bound on how long Dispose waits for the flush thread to signal exitEventWait
        /// before it goes on without it.
        /// </summary>
        private const int wait_thread_timeout_ms = 1000;
        /// <summary>
        /// Static, so ValidateMailbox runs once per process, on the first wake of the flush thread,
        /// even if the instance is disposed and created again.
        /// </summary>
        private static bool _validated = false;

        /// <summary>
        /// Message from the last setCipherSeeds run: it lists each hardware identifier that came
        /// back empty, or is empty when all three were read.
        /// </summary>
        private static string _lastError = "";

        /// <summary>
        /// True once any LoadMailboxData call has completed, including a failed one. Callers that
        /// need to know whether the data actually loaded must use the return value of
        /// LoadMailboxData.
        /// </summary>
        public bool Initialized
        {
            get
            {
                lock (_syncObj)
                {
                    return initialized;
                }
            }
        }

        public enum InstanceCreateOption
        {
            Create,
            BlockUtilInit,
            ReturnCurrent,
        };

        /// <summary>
        /// The current in-memory mailbox. Load, ResetData and the failed-load path in
        /// LoadMailboxData replace it whole. Getters and setters dereference it without a null
        /// check, so they rely on a load having run first, as GetInstance ensures.
        /// </summary>
        private volatile IMailBox _mailbox;
        /// <summary>
        /// Number of accepted changes since the counter was last cleared; any value above zero
        /// means dirty. Only OnMailboxDataUpdated raises it, and flushTargetData or an immediate
        /// Save to the configured target clears it.
        /// </summary>
        private volatile int _updateCounter;
        /// <summary>
        /// Format reported by storage.Extract on the last load that replaced _mailbox. It stays
        /// Unknown when the storage object could not be created.
        /// </summary>
        private MailboxType _loadedFormat = MailboxType.Unknown;
        private object _syncObj = new object();

        /// <summary>
        /// Wakes the flush thread before its 30-minute wait runs out. Within this class only
        /// Dispose sets it, so otherwise the thread runs one pass per 30 minutes.
        /// </summary>
        private AutoResetEvent saveEventWait = new AutoResetEvent(false);
        /// <summary>
        /// Set by the flush thread on its way out after a stop request; Dispose waits on it with a
        /// timeout.
        /// </summary>
        private AutoResetEvent exitEventWait = new AutoResetEvent(false);
        private Thread _threadFlush;
        /// <summary>
        /// Volatile because the flush thread polls it in its loop condition without taking the
        /// lock.
        /// </summary>
        private volatile bool _stopSaveProc = false;
        /// <summary>
        /// Copied from the shouldFlushPeriod argument of LoadMailboxData. When false, the thread
        /// still wakes and validates users but never writes, either in the loop or on exit.
        /// </summary>
        private bool _shouldFlushPeriod = false;
        /// <summary>
        /// Destination chosen by the last LoadMailboxData: flash when no path is given, otherwise
        /// the file. Save, the periodic flush, ResetData and OnMailboxDataUpdated all write here.
        /// It is null until a load has run.
        /// </summary>
        private IStorageDestination _flushTargetStorage;
        /// <summary>
        /// Format paired with _flushTargetStorage: ProtoBuffer for flash and Json for the file,
        /// both set in LoadMailboxData.
        /// </summary>
        private MailboxType _flushTargetFormatType = MailboxType.ProtoBuffer;

        private MainMailBox()
        {
        }

        /// <summary>
        /// Reads three hardware identifiers, records which ones are missing in _lastError, and
        /// hands them, each prefixed with cipher_seeds_prefix, to MBoxCipher. It runs at most once,
        /// from inside GetInstance's lock, before the first load.
        /// </summary>
        private static void setCipherSeeds()
        {
            // A second call, or any call once an instance exists, returns here and leaves the
            // seeds as they were.
            if (_mainmailbox != null
                || _hadSetCipherSeedsBeenCalled)
            {
                Utils.Log.Fatal("mainmailbox had already been created! Seeds can't be changed after mainmailbox was created!");
                return;
            }

            string s1 = DiagDriverBridge.Instance.GetServiceTag();
            string s2 = DiagDriverBridge.Instance.GetMotherboardPPID();
            string s3 = DiagDriverBridge.Instance.GetSystemID();
            Utils.Log.FatalIf(!String.IsNullOrWhiteSpace(s1), "get s1 failed!");
            Utils.Log.FatalIf(!String.IsNullOrWhiteSpace(s2), "get s2 failed!");
            Utils.Log.FatalIf(!String.IsNullOrWhiteSpace(s3), "get s3 failed!");

            // Builds an error message naming each empty identifier. For example, if only the
            // motherboard PPID is empty, the result is "Get motherboard PPID failed!". When all
            // three are present, the message is cleared to empty.
            bool errFlg = false;
            _lastError = "Get";
            if (String.IsNullOrWhiteSpace(s1))
            {
                errFlg = true;
                _lastError += " service tag ";
            }

            if (String.IsNullOrWhiteSpace(s2))
            {
                errFlg = true;
                _lastError += " motherboard PPID ";
            }

            if (String.IsNullOrWhiteSpace(s3))
            {
                errFlg = true;
                _lastError += " system ID ";
            }

            if (errFlg)
            {
                _lastError += "failed!";
            }
            else
            {
                _lastError = "";
            }
            // Logs only the trimmed length of each identifier, or the word empty, never the
            // identifier itself.
            Utils.Log.Info(
                "s1:" + (string.IsNullOrWhiteSpace(s1) ? "empty" : (s1.Trim().Length).ToString())
                + ", s2:" + (string.IsNullOrWhiteSpace(s2) ? "empty" : (s2.Trim().Length).ToString())
                + ", s3:" + (string.IsNullOrWhiteSpace(s3) ? "empty" : (s3.Trim().Length).ToString()));

            // The seeds are passed even when some identifiers were missing; the failure shows up
            // only in _lastError and the log.
            MBoxCipher.SetCryptoSeeds(cipher_seeds_prefix + s1, cipher_seeds_prefix + s2, cipher_seeds_prefix + s3);

            _hadSetCipherSeedsBeenCalled = true;
        }

        /// <summary>
        /// Returns the message left by setCipherSeeds, so a caller of GetInstance can learn which
        /// hardware identifiers could not be read.
        /// </summary>
        public static string GetLastError()
        {
            return _lastError;
        }

        /// <summary>
        /// Uses double-checked locking over the volatile field. The order inside matters: the seeds
        /// are set before Init, so the load runs with the cipher seeded. The field is assigned
        /// last, so no thread receives an instance before its data is loaded.
        /// </summary>
        public static MainMailBox GetInstance()
        {
            if (_mainmailbox == null)
            {
                lock (_syncRoot)
                {
                    if (_mainmailbox == null)
                    {
                        Utils.Log.Info(string.Format("DiagDriverBridge initialized={0}", DiagDriverBridge.Instance.Initialized));
                        Utils.Log.FatalIf(!_hadSetCipherSeedsBeenCalled, "Cipher seeds had been set before!");
                        setCipherSeeds();
                        MainMailBox instance = new MainMailBox();

                        instance.Init();
                        _mainmailbox = instance;
                    }
                }
            }
            Utils.Log.Info("Return _mainmailbox:" + (_mainmailbox == null ? "null" : "created"));
            return _mainmailbox;
        }
        /// <summary>
        /// Chooses where to load from and loads with resetOnFailLoad off and periodic flushing on.
        /// A failed load therefore leaves an empty mailbox in memory, does not reset the stored
        /// copy, and does not make GetInstance throw.
        /// </summary>
        private void Init()
        {
            bool shouldLoadFromLocalFile = ExcalDebugSwitcher.ShouldUseLocalFileSysForMailbox(false);
            string localMailboxFile = string.Empty;
            // A null path makes LoadMailboxData use flash with protobuf. When the debug switch
            // returns true, the JSON file under the system drive is used instead.
            if (false == shouldLoadFromLocalFile)
            {
                localMailboxFile = null;
            }
            else
            {
                localMailboxFile = Local_Flush_Mailbox_File_FullPath;
            }
            try
            {
                LoadMailboxData(false, localMailboxFile, false, true);
            }
            catch (Exception ex)
            {
                Utils.Log.Fatal("LoadMailboxData exception in MainMailBox GetInstance: " + ex.ToString());
            }
        }

        /// <summary>
        /// Shuts down in order: drop the singleton, stop the flush thread and give it up to one
        /// second to run its final flush, then clean up the driver bridge.
        /// </summary>
        public void Dispose()
        {
            // Clearing the field first means a GetInstance call from now on builds a fresh
            // instance instead of returning this one.
            lock (_syncRoot)
            {
                _mainmailbox = null;
            }
            bool needNotWait = false;
            // Under the lock, checks whether a flush thread exists and sets the stop flag. The
            // thread tests that flag after each wake, so it leaves its loop on the next pass.
            lock (_syncObj)
            {
                if (null == _threadFlush)
                {
                    needNotWait = true;
                }

                _stopSaveProc = true;
            }

            if (!needNotWait)
            {
                // Cuts the thread's 30-minute wait short. The thread then runs its exit flush, if
                // periodic flushing is on and the process is in user mode, and signals
                // exitEventWait. If that takes longer than 1000 ms, Dispose carries on without it.
                saveEventWait.Set();
                exitEventWait.WaitOne(wait_thread_timeout_ms); // max will wait one second
            }

            // Runs after the wait, so an exit flush that finishes within the timeout happens
            // before the bridge is cleaned up.
            DiagDriverBridge.Instance.Cleanup();
            Utils.Log.Info("Leave MainMailBox Dispose()");
        }

        /// <summary>
        /// Only records the destination for later flushes; nothing is written or read here.
        /// </summary>
        private void SetFlushToFile(string fileFullPath)
        {
            LocalFileStorageDestination localfileDest = new LocalFileStorageDestination();
            localfileDest.FullFilePath = fileFullPath;
            _flushTargetStorage = localfileDest;
            Utils.Log.Info("Leave MainMailBox SetFlushToFile() fileFullPath:" + fileFullPath);
        }
        /// <summary>
        /// Only records a new flash destination as the flush target; the load uses its own separate
        /// destination object.
        /// </summary>
        private void SetFlushToNVRAM()
        {
            FlashStorageDestination nvramDest = new FlashStorageDestination();
            _flushTargetStorage = nvramDest;
            Utils.Log.Info("Leave MainMailBox SetFlushToNVRAM()");
        }
        private void SetFlushTargetFormatType(MailboxType type)
        {
            _flushTargetFormatType = type;
            Utils.Log.Info("Leave MainMailBox SetFlushTargetFormatType() type:" + type);
        }

        /// <summary>
        /// Chooses the storage from localMailboxFile, sets the flush target and format to match,
        /// loads, and falls back to an empty or reset mailbox on failure. Example: with a null path
        /// and resetOnFailLoad true, a failed flash load leaves an empty mailbox in memory and
        /// resets flash storage too. Everything runs under _syncObj; Load and ResetData take the
        /// same lock again, which the re-entrant lock allows.
        /// </summary>
        public bool LoadMailboxData(bool resetOnFailLoad, string localMailboxFile = null, bool forceReset = false, bool shouldFlushPeriod = false)
        {
            bool loaded = false; //whether the mailbox is loaded sucessfully

            Utils.Log.Info("MainMailBox.localMailboxFile localfile:" + localMailboxFile + ", forceReset:" + forceReset.ToString() + ", flushPeriod:" + shouldFlushPeriod.ToString());
            lock (_syncObj)
            {
                // Stored before loading, so the flush thread that Load may start sees the setting
                // from its first pass.
                _shouldFlushPeriod = shouldFlushPeriod;

                try
                {
                    // A whitespace-only path counts as no path and selects flash.
                    if (String.IsNullOrWhiteSpace(localMailboxFile))
                    {
                        SetFlushToNVRAM();
                        SetFlushTargetFormatType(MailboxType.ProtoBuffer);
                        loaded = LoadFromNVRAM();
                    }
                    else
                    {
                        FileInfo fi = new FileInfo(localMailboxFile);
                        // Creates the file's folder first, so later flushes to that path have
                        // somewhere to write. CreateDirectory does nothing if the folder already
                        // exists.
                        Directory.CreateDirectory(fi.DirectoryName);

                        // The flush target and format are set before the load, so they stay in
                        // place even when the load fails or throws.
                        SetFlushToFile(localMailboxFile);
                        SetFlushTargetFormatType(MailboxType.Json);

                        loaded = LoadFromFile(localMailboxFile);
                    }
                }
                catch (InvalidSecureNoException ex)
                {
                    Utils.Log.Fatal("Load data failed : InvalidSecureNoException  " + ex.Message);
                }
                catch (Exception ex)
                {
                    Utils.Log.Fatal("Load data failed with unknown exception: " + ex.Message);
                }

                if (!loaded)
                {
                    if (resetOnFailLoad)
                    {
                        // ResetData puts a new empty mailbox in memory and resets the storage at
                        // _flushTargetStorage, which was pointed at the same medium just above.
                        // forceReset is passed through to the storage.
                        Results res = ResetData(forceReset);
                        Utils.Log.FatalIf(res == Results.Success, "MainMailBox.LoadMailboxData Try ResetData failed! result: " + res);
                    }
                    else
                    {
                        // Replaces whatever Load installed. So after any failed load without
                        // reset, memory holds an empty mailbox while the stored copy is left
                        // untouched.
                        _mailbox = new MailboxData();
                        Utils.Log.Error("MainMailBox.LoadMailboxData load failed, created empty MailboxData");
                    }
                }

                // Both flags are written on success and on failure. FlushData reads
                // isLoadedSuccess to decide whether writing is allowed.
                initialized = true;
                isLoadedSuccess = loaded;
            }

            Utils.Log.Info("MainMailBox Load mailbox data succeeded? " + loaded.ToString());
            return loaded;
        }

        /// <summary>
        /// Reads through a new flash destination object, separate from the one kept as the flush
        /// target.
        /// </summary>
        private bool LoadFromNVRAM()
        {
            IStorageDestination dest = new FlashStorageDestination();
            bool result = Load(dest);
            Utils.Log.Info("Leave MainMailBox LoadFromNVRAM() hadLoaded:" + result.ToString());
            return result;
        }
        /// <summary>
        /// Reads through a new file destination for the given path. It is separate from the flush
        /// target set just before in LoadMailboxData, though it points at the same file.
        /// </summary>
        private bool LoadFromFile(string fileFullPath)
        {
            LocalFileStorageDestination dest = new LocalFileStorageDestination();
            dest.FullFilePath = fileFullPath;
            bool result = Load(dest);
            Utils.Log.Info("Leave MainMailBox LoadFromFile() hadLoaded:" + result.ToString() + ", fileFullPath:" + fileFullPath);
            return result;
        }
        /// <summary>
        /// Extracts a mailbox from the given destination and installs it. It returns true only when
        /// extraction produced a non-null mailbox, and starts the flush thread if none is running.
        /// </summary>
        private bool Load(IStorageDestination dest)
        {
            bool loaded = false;
            IMailBox mailbox = null;
            MailboxType format = MailboxType.Unknown;
            // The provider may return null; then nothing is extracted, the load counts as failed,
            // and the format stays Unknown.
            Storage storage = MailboxProvider.CreateMailboxStorage(dest);

            try
            {
                if (storage != null)
                {
                    mailbox = storage.Extract(out format);
                }
                else
                {
                    mailbox = null;
                }
            }
            catch (InvalidSecureNoException ex)
            {
                Utils.Log.Error("Load data failed: InvalidSecureNoException " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Utils.Log.Error("Unknow exception: " + ex.Message);
            }
            finally
            {
                // A null extraction counts as failure and is replaced by an empty MailboxData, so
                // the code below never stores null.
                if (mailbox == null)
                {
                    mailbox = new MailboxData();
                    loaded = false;
                }
                else
                {
                    loaded = true;
                }

                lock (_syncObj)
                {
                    // A failed load keeps an existing in-memory mailbox and format. On the very
                    // first load, when _mailbox is still null, the empty one is installed so the
                    // getters have something to read. LoadMailboxData then replaces it on failure
                    // anyway.
                    if (loaded || (_mailbox == null))
                    {
                        _mailbox = mailbox;
                        _loadedFormat = format;

                        // The background flush thread is started once, on the first load. After
                        // Dispose the thread clears _threadFlush, so a later load would start a
                        // new one. It does not keep the process alive; Dispose runs its last flush.
                        if (null == _threadFlush)
                        {
                            _threadFlush = new Thread(_flushDataTaskProc);
                            _threadFlush.IsBackground = true;
                            _threadFlush.Start();
                        }
                    }
                }
            }

            Utils.Log.TempLog("Leave MainMailBox Load() hasSucceeded:" + loaded.ToString() + ", dest:" + dest + ", mailbox:" + mailbox);
            return loaded;
        }

        /// <summary>
        /// Saves to the target chosen by the last LoadMailboxData. With shouldSaveAtOnce false it
        /// never writes and only marks the data changed. For example, Save(false, true) does
        /// nothing while the counter is 0, and raises it from 2 to 3 when it is 2.
        /// </summary>
        public bool Save(bool shouldSaveAtOnce, bool onlyIfUpdated)
        {
            return Save(shouldSaveAtOnce, onlyIfUpdated, _flushTargetStorage, _flushTargetFormatType);
        }

        /// <summary>
        /// Always writes now, ignoring the counter. dest is a new object, so the reference
        /// comparison in Save never matches _flushTargetStorage; the counter is kept, and the
        /// periodic flush still writes the configured target.
        /// </summary>
        public bool Export2LocalFile(string fileFullPath, MailboxType type = MailboxType.ProtoBuffer, bool excludePrivateFields = false)
        {
            LocalFileStorageDestination localfileDest = new LocalFileStorageDestination();
            localfileDest.FullFilePath = fileFullPath;
            return Save(true, false, localfileDest, type, excludePrivateFields);
        }
        /// <summary>
        /// Same as Export2LocalFile but to a new flash destination. Private fields are always
        /// included, because the default false is used.
        /// </summary>
        public bool Export2NVRAM(MailboxType type = MailboxType.ProtoBuffer)
        {
            FlashStorageDestination nvramDest = new FlashStorageDestination();
            return Save(true, false, nvramDest, type);
        }
        /// <summary>
        /// Common path for every save. With onlyIfUpdated and a counter of 0 it skips and still
        /// returns true. An immediate save writes to dest through FlushData; a deferred save only
        /// counts a change.
        /// </summary>
        private bool Save(bool shouldSaveAtOnce, bool onlyIfUpdated, IStorageDestination dest, MailboxType type = MailboxType.ProtoBuffer, bool excludePrivateFields = false)
        {
            Utils.Log.Debug("MainMailBox Save4() enter  dest:" + dest + ", atOnce:" + shouldSaveAtOnce.ToString() + ", type:" + type + ", onlyIfUpdated:" + onlyIfUpdated.ToString()+ ", updateCounter:" + _updateCounter);
            bool result = true;

            // This first check runs without the lock so the common no-change case avoids locking.
            // It is repeated inside the lock because the flush thread may clear the counter in
            // between.
            if (onlyIfUpdated && ( 0 >= _updateCounter) )
            {
                Utils.Log.Info("MainMailbox.Save Ignored since no change");
            }
            else
            {
                lock (_syncObj)
                {
                    if (onlyIfUpdated && (0 >= _updateCounter))
                    {
                        Utils.Log.Info("MainMailbox.Save Ignored since no change");
                    }
                    else if (shouldSaveAtOnce)
                    {
                        // dest is null when Save is called before any LoadMailboxData has set a
                        // flush target.
                        if (null == dest)
                        {
                            Utils.Log.Fatal("Since shouldSaveAtOnce is true, dest can't be null in MainMailBox.Save()!!!");
                            result = false;
                        }
                        else
                        {
                            result = FlushData(dest, type, excludePrivateFields);
                            Utils.Log.Info("MainMailbox.Save FlushData ret:" + result.ToString());
                            // When dest is the configured target, the counter is cleared even when
                            // FlushData fails, so IsDirty reports false after a failed immediate save.
                            if (dest == _flushTargetStorage)
                            {
                                _updateCounter = 0;
                            }
                        }
                    }
                    else
                    {
                        // A deferred save counts as a change, so the next periodic flush writes
                        // even if no setter changed anything. If the debug switch in
                        // OnMailboxDataUpdated is on, this also writes at once.
                        OnMailboxDataUpdated();
                        result = true;
                        Utils.Log.Info("MainMailbox.Save will be updated on next periodic flush");
                    }
                } //end lock
            }

            Utils.Log.Debug("Leave MainMailBox Save4() hasSucceeded:" + result.ToString() + ", dest:" + dest + ", atOnce:" + shouldSaveAtOnce.ToString() + ", type:" + type);
            return result;
        }
        /// <summary>
        /// Reads the counter under the lock, so the result reflects changes counted up to the
        /// moment of the call.
        /// </summary>
        public bool IsDirty()
        {
            int counter = 0;
            lock (_syncObj)
            {
                counter = _updateCounter;
            }
            return 0 < counter;
        }

        /// <summary>
        /// Writes _mailbox to dest through a storage object. On Overflow it trims one entry and
        /// retries until the save stops overflowing or trimming fails. It returns true only when
        /// the last storage.Save returned Success. Exceptions from storage.Save are logged and
        /// rethrown: flushTargetData catches them, while Save and OnMailboxDataUpdated pass them to
        /// their callers.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        private bool FlushData(IStorageDestination dest, MailboxType type = MailboxType.ProtoBuffer, bool excludePrivateFields = false)
        {
            Utils.Log.Info("Enter FlushData");
            // The write is refused only when both the bridge is uninitialized and the last load
            // failed. For example, after a failed file load with the bridge initialized, the write
            // still proceeds.
            if (!DiagDriverBridge.Instance.Initialized && !isLoadedSuccess)
            {
                Utils.Log.Info("Leave FlushData. DiagDriverBridge.Instance.Initialized=false, MainMailBox LoadMailboxData successful=false, ret=false.");
                return false;
            }
            Utils.Log.Info(
                    string.Format("DiagDriverBridge initialized={0}, MainMailBox LoadMailboxData successful={1}",
                    DiagDriverBridge.Instance.Initialized,
                    isLoadedSuccess));

            bool result = false;

            Results ret = Results.Unknown;
            Storage storage = MailboxProvider.CreateMailboxStorage(dest);
            if (storage == null)
            {
                result = false;
            }
            else
            {
                try
                {
                    // Example: storage overflows with three Wi-Fi entries and two users. Each
                    // retry drops one entry: the three Wi-Fi entries go first, then the users.
                    // After five trims nothing is left, shrinkMailboxData returns false, and the
                    // loop exits with Overflow.
                    do
                    {
                        ret = storage.Save(_mailbox, type, excludePrivateFields);
                        if (ret == Results.Overflow)
                        {
                            // shrinkMailboxData edits _mailbox itself, so the dropped entries are
                            // gone from memory as well, not only from the written copy.
                            if (!shrinkMailboxData(_mailbox))
                            {
                                break;
                            }
                        }

                        Utils.Log.Debug("FlushData storage.Save ret:" + ret + ", data:" + _mailbox);
                    } while (ret == Results.Overflow);

                    Utils.Log.ErrorIf(Results.Success == ret, "FlushData storage.Save failed. ret=" + ret);

                }
                catch (InvalidSecureNoException ex)
                {
                    Utils.Log.Error("FlushData storage.Save failed with InvalidSecureNoException: " + ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    Utils.Log.Error("FlushData storage.Save failed with Exception: " + ex.Message);
                    throw;
                }
                finally
                {
                    // Any ret other than Success, including Overflow left after a failed trim or
                    // Unknown if storage.Save never returned, yields false. When an exception is
                    // propagating, this value is never returned.
                    result = ((int)ret == (int)Results.Success) ? true : false;
                }
            }
            Utils.Log.Info("Leave FlushData. ret=" + result.ToString());
            return result;
        }

        /// <summary>
        /// Clears the in-memory mailbox, then resets the storage at the configured target. It
        /// leaves _updateCounter as it is, so a counter above zero makes the next periodic flush
        /// write the empty mailbox back. Memory stays empty even if the storage reset fails.
        /// </summary>
        public Results ResetData(bool forceReset = false)
        {
            Utils.Log.Debug("ResetData forceReset:" + forceReset.ToString());
            lock (_syncObj)
            {
                _mailbox = new MailboxData();
            }

            // Resets whichever medium the last LoadMailboxData chose.
            Results result = ResetData(_flushTargetStorage, forceReset);

            Utils.Log.Info("ResetData forceReset:" + forceReset.ToString() + ", result:" + result);
            return result;
        }

        /// <summary>
        /// Static and needs no instance; any in-memory mailbox is left untouched. forceReset is not
        /// passed, so it is false.
        /// </summary>
        public static Results ResetDataLocalFile(string fileFullPath)
        {
            LocalFileStorageDestination dest = new LocalFileStorageDestination();
            dest.FullFilePath = fileFullPath;
            return ResetData(dest);
        }

        /// <summary>
        /// Static reset of flash storage that does not touch any in-memory mailbox.
        /// </summary>
        public static Results ResetDataNVRAM(bool forceReset = false)
        {
            FlashStorageDestination dest = new FlashStorageDestination();
            return ResetData(dest, forceReset);
        }
        /// <summary>
        /// Returns BadParameter when no storage object can be made for dest; otherwise it returns
        /// the storage's own Reset result.
        /// </summary>
        private static Results ResetData(IStorageDestination dest, bool forceReset = false)
        {
            Results result;
            Storage storage = MailboxProvider.CreateMailboxStorage(dest);
            if (storage == null)
            {
                result = Results.BadParameter;
            }
            else
            {
                result = storage.Reset(forceReset);
            }
            Utils.Log.Info("Leave MainMailBox ResetData2() hasSucceeded:" + result + ", ret:" + dest + ", reset:" + forceReset.ToString());
            return result;
        }

        /// <summary>
        /// Body of the background flush thread. Each pass waits, validates users once per process,
        /// then flushes if periodic flushing is on, no audio is playing, and the process is in user
        /// mode. After a stop request it makes one final flush, without the audio check, and
        /// signals Dispose.
        /// </summary>
        private void _flushDataTaskProc()
        {
            try
            {
                Utils.Log.TempLog("MainMailBox Enter flushData TaskProc");
                while (false == _stopSaveProc)
                {
                    // WaitOne returns after 30 minutes or as soon as the event is set, and one
                    // pass runs either way. So without Dispose, the first validation and flush
                    // come 30 minutes after the first load.
                    saveEventWait.WaitOne(30 * 60 * 1000);   // 30 minutes

                    // The flag is set after the first attempt whatever ValidateMailbox did, so
                    // validation is not retried.
                    if (false == _validated)
                    {
                        ValidateMailbox();
                        _validated = true;
                    }

                    if (_shouldFlushPeriod)
                    {
                        // If detection succeeds and audio is playing, this pass is skipped; the
                        // counter is untouched, so the next pass tries again. If detection itself
                        // fails, doFlush stays true and the flush goes ahead.
                        bool isPlaying = false;
                        bool doFlush = true;
                        if (CommonNativeAPI.IsAudioPlaying(ref isPlaying))
                        {
                            doFlush = isPlaying == false;
                            Utils.Log.Info("Detect audio result: " + isPlaying.ToString());
                        }
                        else
                        {
                            Utils.Log.Error("Failed to detect audio playing.");
                        }

                        if (doFlush && Utils.IsInUserMode())
                        {
                            flushTargetData();
                        }
                    }

                } //end while
                Utils.Log.Info("Exit Thread log _shouldFlushPeriod: " + _shouldFlushPeriod.ToString());
                // The exit flush skips the audio check; it still needs periodic flushing on and
                // user mode.
                if (_shouldFlushPeriod && Utils.IsInUserMode())
                {
                    flushTargetData();
                }
                Utils.Log.TempLog("MainMailBox Leave flushData TaskProc FlushPeriod:" + _shouldFlushPeriod.ToString());
            }
            catch (Exception ex)
            {
                // An exception ends the thread. The finally block clears _threadFlush, so a later
                // load starts a new thread, and a later Dispose sees no thread and does not wait.
                Utils.Log.TempLog(string.Format("Error occurs while flushing data of mailbox. Error: {0}", ex.Message));
            }
            finally
            {
                // exitEventWait is signalled only on the stop path. A thread that ended with an
                // error while no stop was requested leaves the event unset.
                if (_stopSaveProc)
                {
                    exitEventWait.Set();
                }
                _threadFlush = null;
            }

        }

        /// <summary>
        /// Drops local Windows accounts whose stored credentials pass the AuthManager check with
        /// the fixed third argument, and writes the list back only if something was dropped. It
        /// runs without holding _syncObj; GetWindowsUsers and SetWindowsUsers take the lock
        /// themselves.
        /// </summary>
        private void ValidateMailbox()
        {
            List<WindowsUserSettings> users = GetWindowsUsers();
            // With no users stored there is nothing to check.
            if (null == users || users.Count() == 0)
            {
                return;
            }

            List<WindowsUserSettings> result = new List<WindowsUserSettings>();
            foreach (WindowsUserSettings user in users)
            {
                // Only local accounts are checked; all other account types are kept unchanged.
                if (user.GetAcctType() == AccountType.Local)
                {
                    WinAcctLocal pwdInfo = user.AccountInfo as WinAcctLocal;
                    // If AccountInfo is not a WinAcctLocal, the null-conditional access passes
                    // null for both name and password. A user is dropped only when the check
                    // returns true.
                    if (Singleton<AuthManager>.Instance.CheckUserCredential(pwdInfo?.UserName, pwdInfo?.Password, "_TBAL_{68EDDCF5-0AEB-4C28-A770-AF5302ECA3C9}"))
                    {
                        Utils.Log.Warning(string.Format("User with RS3 pwd {0} is removed from mailbox.", pwdInfo.UserName));
                        continue;
                    }
                }

                result.Add(user);
            }

            // SetWindowsUsers counts this as a change. Validation runs before the flush check in
            // the same pass, so the trimmed list is written in that same pass when flushing is
            // allowed.
            if (result.Count() != users.Count())
            {
                SetWindowsUsers(result);
            }
        }

        /// <summary>
        /// Writes the mailbox to the configured target, but only when something changed; any
        /// exception is logged and swallowed.
        /// </summary>
        private void flushTargetData()
        {
            Utils.Log.FatalIf(_mailbox != null, "_mailbox is null in MainMailBox.flushTargetData()!!!");
            lock (_syncObj)
            {
                Utils.Log.Info("flushTargetData: mailbox" + _mailbox + ", updateCounter=" + _updateCounter);
                // The counter is cleared before the write, so a failed or throwing flush leaves
                // the data counted as clean until the next change. FlushData's boolean result is
                // not used.
                if (_mailbox != null && 0 < _updateCounter)
                {
                    _updateCounter = 0;
                    try
                    {
                        FlushData(_flushTargetStorage, _flushTargetFormatType);
                    }
                    catch (InvalidSecureNoException ex)
                    {
                        Utils.Log.Error("FlushData() failed with InvalidSecureNoException:" + ex);
                    }
                    catch (Exception ex)
                    {
                        Utils.Log.Error("FlushData() failed with Exception:" + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the number of unflushed changes under the lock; 0 means clean.
        /// </summary>
        public int GetUpdateCounter()
        {
            int counter;
            lock (_syncObj)
            {
                counter = _updateCounter;
            }
            return counter;
        }

        /// <summary>
        /// Returns the format found by the last load that replaced the mailbox, read under the
        /// lock.
        /// </summary>
        public MailboxType GetLoadedFormat()
        {
            MailboxType type;
            lock (_syncObj)
            {
                type = _loadedFormat;
            }
            return type;
        }

        #region WindowsUserSettings

        /// <summary>
        /// Writes only when the new list differs from the stored one as a set. Same count with
        /// every new element found by Contains counts as equal, so order is ignored: [A, B] against
        /// stored [B, A] returns Success without a write. Duplicates are not counted: [A, A]
        /// against [A, B] also passes. Null and empty lists are treated alike. The comparison and
        /// the write happen in separate lock sections.
        /// </summary>
        public Results SetWindowsUsers(List<WindowsUserSettings> users)
        {
            Results result = Results.Failure;
            bool isEqua = true;
            List<WindowsUserSettings> curUsers = GetWindowsUsers();
            if (curUsers != null && users != null && curUsers.Count == users.Count)
            {
                foreach (var user in users)
                {
                    if (false == curUsers.Contains(user))
                    {
                        isEqua = false;
                        break;
                    }
                }
            }
            else if ((curUsers == null || curUsers.Count() == 0) &&
                    (users == null || users.Count() == 0))
            {
                isEqua = true;
            }
            else
            {
                isEqua = false;
            }

            if (isEqua)
            {
                result = Results.Success;
            }
            else
            {
                // The result of the underlying setter is returned as is; only Success marks the
                // data changed.
                lock (_syncObj)
                {
                    result = _mailbox.SetWindowsUsers(users);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                } //end lock
            }
            Utils.Log.TempLog("MainMailBox Leave SetWindowsUsers ret:" + result + ", isEqua:" + isEqua.ToString());
            return result;
        }
        /// <summary>
        /// Returns whatever the underlying mailbox returns, which may be null; callers that change
        /// the list pass it back through SetWindowsUsers.
        /// </summary>
        public List<WindowsUserSettings> GetWindowsUsers()
        {
            List<WindowsUserSettings> result = null;
            lock (_syncObj)
            {
                result = _mailbox.GetWindowsUsers();
            } //end lock

            return result;
        }

        #endregion //WindowsUserSettings

        #region IPV4Configuration
        /// <summary>
        /// Uses the same equality test as SetWindowsUsers: same count, every element found by
        /// Contains, order ignored, and null treated as empty. Only a differing list reaches the
        /// underlying setter, and only a successful set counts as a change.
        /// </summary>
        public Results SetIpv4Configurations(List<IPV4Configuration> settings)
        {
            Results result = Results.Failure;
            bool isEqua = true;
            List<IPV4Configuration> curCfg = GetIpv4Configurations();
            if (curCfg != null && settings != null && curCfg.Count() == settings.Count())
            {
                foreach (var cfg in settings)
                {
                    if (false == curCfg.Contains(cfg))
                    {
                        isEqua = false;
                        break;
                    }
                }
            }
            else if ((curCfg == null || curCfg.Count() == 0) &&
                    (settings == null || settings.Count() == 0))
            {
                isEqua = true;
            }
            else
            {
                isEqua = false;
            }

            if (isEqua)
            {
                result = Results.Success;
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetIpv4Configurations(settings);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                } //end lock
            }
            Utils.Log.TempLog("MainMailBox Leave SetIpv4Configurations ret:" + result + ", isEqua:" + isEqua.ToString());
            return result;
        }
        /// <summary>
        /// Reads the stored IPv4 list under the lock; the result may be null.
        /// </summary>
        public List<IPV4Configuration> GetIpv4Configurations()
        {
            List<IPV4Configuration> settings = null;
            lock (_syncObj)
            {
                settings = _mailbox.GetIpv4Configurations();
            }
            return settings;
        }
        #endregion //IPV4Configuration

        #region ProxyServer
        /// <summary>
        /// Reads the stored wired proxy under the lock; the result may be null.
        /// </summary>
        public ProxyServer GetWiredProxy()
        {
            ProxyServer result = null;
            lock (_syncObj)
            {
                result = _mailbox.GetWiredProxy();
            }
            return result;
        }
        public Results SetWiredProxy(ProxyServer proxy)
        {
            Results result = Results.Failure;
            ProxyServer curProxy = GetWiredProxy();
            // Equal means both are null, or the current proxy's Equal accepts the new one. A null
            // current proxy with a non-null new one always counts as different; a null new proxy
            // with a non-null current one depends on what Equal(null) returns.
            bool isEqua = ((null == curProxy) && (null == proxy)) || ((null != curProxy) && curProxy.Equal(proxy) );
            if (isEqua)
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox SetWiredProxy curProxy.Equal(proxy) proxy:" + proxy);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetWiredProxy(proxy);
                    Utils.Log.TempLog("MainMailBox Leave SetWiredProxy update ret:" + result);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                } //end lock
            }
            return result;
        }
        #endregion //ProxyServer

        #region WifiNetwork
        /// <summary>
        /// Uses the same set-style equality as SetWindowsUsers. The empty test checks its two
        /// operands in the other order, with the same result.
        /// </summary>
        public Results SetWifiNetworks(List<WifiNetwork> settings)
        {
            Results result = Results.Failure;
            bool isEqua = true;
            List<WifiNetwork> curCfg = GetWifiNetworks();
            if (curCfg != null && settings != null && curCfg.Count() == settings.Count())
            {
                foreach (var cfg in settings)
                {
                    if (false == curCfg.Contains(cfg))
                    {
                        isEqua = false;
                        break;
                    }
                }
            }
            else if ((settings == null || settings.Count() == 0) &&
                    (curCfg == null || curCfg.Count() == 0))
            {
                isEqua = true;
            }
            else
            {
                isEqua = false;
            }

            if (isEqua)
            {
                result = Results.Success;
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetWifiNetworks(settings);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                } //end lock
            }
            Utils.Log.TempLog("MainMailBox Leave SetWifiNetworks ret:" + result + ", isEqua:" + isEqua.ToString());
            return result;
        }
        /// <summary>
        /// Reads the stored Wi-Fi list under the lock; AddAWifiNetwork and shrinkMailboxData edit
        /// the list returned here and pass it back.
        /// </summary>
        public List<WifiNetwork> GetWifiNetworks()
        {
            List<WifiNetwork> settings = null;
            lock (_syncObj)
            {
                settings = _mailbox.GetWifiNetworks();
            }
            return settings;
        }
        /// <summary>
        /// Reads the stored Wi-Fi proxy under the lock; the result may be null.
        /// </summary>
        public ProxyServer GetWifiProxy()
        {
            ProxyServer result = null;
            lock (_syncObj)
            {
                result = _mailbox.GetWifiProxy();
            }
            return result;
        }
        /// <summary>
        /// Same null and Equal rules as SetWiredProxy, applied to the Wi-Fi proxy.
        /// </summary>
        public Results SetWifiProxy(ProxyServer proxy)
        {
            Results result = Results.Failure;
            ProxyServer curProxy = GetWifiProxy();
            bool isEqua = ((null == curProxy) && (null == proxy)) || ((null != curProxy) && curProxy.Equal(proxy));
            if (isEqua)
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox SetWifiProxy curProxy.Equal(proxy) proxy:" + proxy);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetWifiProxy(proxy);
                    Utils.Log.TempLog("MainMailBox Leave SetWifiProxy update ret:" + result);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                } //end lock
            }
            return result;
        }
        #endregion //WifiNetwork

        #region ChatSettings
        /// <summary>
        /// The new value's Equals decides, so settings must not be null when this is called. Only
        /// an unequal value is written, and only a successful write counts as a change.
        /// </summary>
        public Results SetChatSettings(ChatSettings settings)
        {
            Results result = Results.Failure;
            ChatSettings curChatSettings = GetChatSettings();
            if (settings.Equals(curChatSettings))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetChatSettings equal");
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetChatSettings(settings);
                    Utils.Log.TempLog("MainMailBox Leave SetChatSettings update ret:" + result);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Reads the stored chat settings under the lock; the result may be null.
        /// </summary>
        public ChatSettings GetChatSettings()
        {
            ChatSettings result = null;
            lock (_syncObj)
            {
                result = _mailbox.GetChatSettings();
            }
            return result;
        }
        #endregion //ChatSettings

        #region WindowsVersionInfo
        /// <summary>
        /// A null value is rejected with BadParameter before the mailbox is read. Otherwise the new
        /// value's Equals against the stored one decides whether to write.
        /// </summary>
        public Results SetWinVersion(WindowsVersionInfo winVer)
        {
            Results result = Results.Failure;
            if (null == winVer)
            {
                Utils.Log.Fatal("SetWinVersion winVer shouldn't be null!");
                result = Results.BadParameter;
            }
            else
            {
                WindowsVersionInfo curWinVer = GetWinVersion();
                if (winVer.Equals(curWinVer))
                {
                    result = Results.Success;
                    Utils.Log.TempLog("MainMailBox Leave SetWinVersion is equal " + winVer);
                }
                else
                {
                    lock (_syncObj)
                    {
                        result = _mailbox.SetWinVersion(winVer);
                        Utils.Log.TempLog("MainMailBox Leave SetWinVersion update ret:" + result + ", WinVersion:" + winVer);
                        if ((int)result == (int)Results.Success)
                        {
                            OnMailboxDataUpdated();
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the stored value as it is; the log call after the read does not change what is
        /// returned.
        /// </summary>
        public WindowsVersionInfo GetWinVersion()
        {
            WindowsVersionInfo result;
            lock (_syncObj)
            {
                result = _mailbox.GetWinVersion();
            }
            Utils.Log.FatalIf(null != result, "GetWinVersion winVer shouldn't be null!");
            return result;
        }
        #endregion //WindowsVersionInfo

        #region TimeZone
        /// <summary>
        /// Works like SetWinVersion: null is rejected with BadParameter, an equal value returns
        /// Success, and only a differing value is written.
        /// </summary>
        public Results SetTimeZone(TimeZoneInfo timeZone)
        {
            Results result = Results.Failure;
            if (null == timeZone)
            {
                Utils.Log.Fatal("SetTimeZone timeZone shouldn't be null!");
                result = Results.BadParameter;
            }
            else
            {
                TimeZoneInfo curTimeZone = GetTimeZone();
                if (timeZone.Equals(curTimeZone))
                {
                    result = Results.Success;
                    Utils.Log.TempLog("MainMailBox Leave SetTimeZone is equal " + timeZone);
                }
                else
                {
                    lock (_syncObj)
                    {
                        result = _mailbox.SetTimeZone(timeZone);
                        Utils.Log.TempLog("MainMailBox Leave SetTimeZone update ret:" + result + ", WinVersion:" + timeZone);
                        if ((int)result == (int)Results.Success)
                        {
                            OnMailboxDataUpdated();
                        }
                    }
                }
            }
            return result;
        }
        public TimeZoneInfo GetTimeZone()
        {
            TimeZoneInfo result;
            lock (_syncObj)
            {
                result = _mailbox.GetTimeZone();
            }

            Utils.Log.FatalIf(null != result, "GetTimeZone timeZone shouldn't be null!");
            return result;
        }
        #endregion //TimeZone

        #region HostName
        /// <summary>
        /// Null becomes empty. The untrimmed value is compared but the trimmed one is stored. For
        /// example, with "pc1" stored, passing " pc1 " compares unequal, stores "pc1" again and
        /// still counts a change.
        /// </summary>
        public Results SetHostName(string hostName)
        {
            Results result = Results.Failure;
            if (null == hostName)
            {
                hostName = string.Empty;
            }
            if (hostName.Equals(GetHostName()))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetHostName equal, hostname:" + hostName);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetHostName(hostName.Trim());
                    Utils.Log.TempLog("MainMailBox Leave SetHostName update ret:" + result + ", hostname:" + hostName);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Reads the stored host name under the lock.
        /// </summary>
        public string GetHostName()
        {
            string hostName;
            lock (_syncObj)
            {
                hostName = _mailbox.GetHostName();
            }
            return hostName;
        }
        #endregion //HostName

        #region Locale
        /// <summary>
        /// Compares the integer with the stored value and writes only when they differ.
        /// </summary>
        public Results SetLocale(int locale)
        {
            Results result = Results.Failure;
            
            if (locale.Equals(GetLocale()))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetLocale equal, locale:" + locale);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetLocale(locale);
                    Utils.Log.TempLog("MainMailBox Leave SetLocale update ret:" + result + ", locale:" + locale);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public int GetLocale()
        {
            int locale;
            lock (_syncObj)
            {
                locale = _mailbox.GetLocale();
            }
            return locale;
        }
        #endregion //Locale

        #region WinREDisabledByRepair
        /// <summary>
        /// Compares the flag with the stored one and writes only on a difference; the same applies
        /// to each boolean setter below.
        /// </summary>
        public Results SetWinREDisabledByRepair(bool bByRepair)
        {
            Results result = Results.Failure;
            if (bByRepair.Equals(IsWinREDisabledByRepair()))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave Windows recovery disabled by repair equal, flag:" + bByRepair.ToString());
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetWinREDisabledByRepair(bByRepair);
                    Utils.Log.TempLog("MainMailBox Leave Windows recovery disabled by repair update ret:" + result + ", flag:" + bByRepair.ToString());
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public bool IsWinREDisabledByRepair()
        {
            bool flag;
            lock (_syncObj)
            {
                flag = _mailbox.IsWinREDisabledByRepair();
            }
            return flag;
        }
        #endregion //WinREDisabledByRepair

        #region MyAccountRefreshToken
        /// <summary>
        /// The static string.Equals accepts nulls and compares ordinally, so null and empty count
        /// as different and cause a write.
        /// </summary>
        public Results SetMyAccountRefreshToken(string token)
        {
            Results result = Results.Failure;

            if (string.Equals(token, GetMyAccountRefreshToken()))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetLocale equal");
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetMyAccountRefreshToken(token);
                    Utils.Log.TempLog("MainMailBox Leave SetMyAccountRefreshToken update ret:" + result);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public string GetMyAccountRefreshToken()
        {
            string token = null;
            lock (_syncObj)
            {
                token = _mailbox.GetMyAccountRefreshToken();
            }
            return token;
        }
        #endregion //MyAccountRefreshToken

        #region DDVAlterCodes
        /// <summary>
        /// SequenceEqual compares in order, unlike the list setters above: stored [a, b] against
        /// new [b, a] is written. Both lists must be non-null, since SequenceEqual throws
        /// ArgumentNullException on a null argument.
        /// </summary>
        public Results SetDDVAlterCodes(IList<string> alerts)
        {
            Results result = Results.Failure;
            List<string> currAlerts = GetDDVAlterCodes();
            if (alerts.SequenceEqual(currAlerts))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetDDVAlterCodes equal");
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetDDVAlterCodes(alerts);
                    Utils.Log.TempLog("MainMailBox Leave SetDDVAlterCodes update ret:" + result);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Reads the stored alert codes under the lock; the result may be null.
        /// </summary>
        public List<string> GetDDVAlterCodes()
        {
            List<string> alerts = null;
            lock (_syncObj)
            {
                alerts = _mailbox.GetDDVAlterCodes();
            }

            return alerts;
        }
        #endregion //DDVAlterCodes

        #region SOSReasonCodes
        /// <summary>
        /// Same ordered comparison as SetDDVAlterCodes: both sequences must be non-null, and any
        /// difference in order or content causes a write.
        /// </summary>
        public Results SetSOSReasonCodes(IList<uint> codes)
        {
            Results result = Results.Failure;
            List<uint> currCodes = GetSOSReasonCodes();
            if (codes.SequenceEqual(currCodes))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetSOSReasonCodes equal");
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetSOSReasonCodes(codes);
                    Utils.Log.TempLog("MainMailBox Leave SetSOSReasonCodes update ret:" + result);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public List<uint> GetSOSReasonCodes()
        {
            List<uint> codes = null;
            lock (_syncObj)
            {
                codes = _mailbox.GetSOSReasonCodes();
            }

            return codes;
        }
        #endregion //SOSReasonCodes

        #region RAIDEnabledFlag
        /// <summary>
        /// Writes only when the flag differs from IsRAIDEnabled.
        /// </summary>
        public Results SetRAIDEnabledFlag(bool flag)
        {
            Results result = Results.Failure;

            if (flag == IsRAIDEnabled())
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetRAIDEnabledFlag equal");
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetRAIDEnabledFlag(flag);
                    Utils.Log.TempLog("MainMailBox Leave SetRAIDEnabledFlag update ret:" + result);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public bool IsRAIDEnabled()
        {
            bool flag = false;
            lock (_syncObj)
            {
                flag = _mailbox.IsRAIDEnabled();
            }
            return flag;
        }
        #endregion //RAIDEnabledFlag

        #region SoftwareBasedEncryptionFlag
        /// <summary>
        /// Writes only when the flag differs from IsUsingSoftwareBasedEncryption.
        /// </summary>
        public Results SetSoftwareBasedEncryptionFlag(bool flag)
        {
            Results result = Results.Failure;
            
            if (flag == IsUsingSoftwareBasedEncryption())
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetSoftwareBasedEncryptionFlag equal, flag:" + flag.ToString());
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetSoftwareBasedEncryptionFlag(flag);
                    Utils.Log.TempLog("MainMailBox Leave SetSoftwareBasedEncryptionFlag update ret:" + result + ", flag:" + flag.ToString());
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public bool IsUsingSoftwareBasedEncryption()
        {
            bool flag = false;
            lock (_syncObj)
            {
                flag = _mailbox.IsUsingSoftwareBasedEncryption();
            }
            return flag;
        }
        #endregion //SoftwareBasedEncryptionFlag

        #region DBarLastStatus
        /// <summary>
        /// Compares the value with the stored status and writes only on a difference.
        /// </summary>
        public Results SetDBarLastStatus(uint state)
        {
            Results result = Results.Failure;

            if (state.Equals(GetDBarLastStatus()))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetDBarLastStatus equal, state:" + state);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetDBarLastStatus(state);
                    Utils.Log.TempLog("MainMailBox Leave SetDBarLastStatus update ret:" + result + ", state:" + state);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public uint GetDBarLastStatus()
        {
            uint state;
            lock (_syncObj)
            {
                state = _mailbox.GetDBarLastStatus();
            }
            return state;
        }
        #endregion //DBarLastStatus

        #region UserActivityLogPath
        /// <summary>
        /// Ordinal, null-accepting comparison, so null and empty paths count as different.
        /// </summary>
        public Results SetUserActivityLogPath(string path)
        {
            Results result = Results.Failure;
            
            if (string.Equals(path, GetUserActivityLogPath()))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetUserActivityLogPath equal, path:" + path);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetUserActivityLogPath(path);
                    Utils.Log.TempLog("MainMailBox Leave SetUserActivityLogPath update ret:" + result + ", path:" + path);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public string GetUserActivityLogPath()
        {
            string path = null;
            lock (_syncObj)
            {
                path = _mailbox.GetUserActivityLogPath();
            }
            return path;
        }
        #endregion //UserActivityLogPath

        #region WebPortalURL
        /// <summary>
        /// Same comparison rules as SetUserActivityLogPath, applied to the URL.
        /// </summary>
        public Results SetWebPortalURL(string url)
        {
            Results result = Results.Failure;

            if (string.Equals(url, GetWebPortalURL()))
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetWebPortalURL equal, url:" + url);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetWebPortalURL(url);
                    Utils.Log.TempLog("MainMailBox Leave SetWebPortalURL update ret:" + result + ", url:" + url);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public string GetWebPortalURL()
        {
            string url = null;
            lock (_syncObj)
            {
                url = _mailbox.GetWebPortalURL();
            }
            return url;
        }
        #endregion //WebPortalURL

        #region HasUserAcceptedEULAFlag
        /// <summary>
        /// Writes only when the flag differs from HasUserAcceptedEULA.
        /// </summary>
        public Results SetHasUserAcceptedEULAFlag(bool flag)
        {
            Results result = Results.Failure;

            if (flag == HasUserAcceptedEULA())
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetHasUserAcceptedEULAFlag equal, flag:" + flag.ToString());
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetHasUserAcceptedEULAFlag(flag);
                    Utils.Log.TempLog("MainMailBox Leave SetHasUserAcceptedEULAFlag update ret:" + result + ", flag:" + flag.ToString());
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        public bool HasUserAcceptedEULA()
        {
            bool flag = false;
            lock (_syncObj)
            {
                flag = _mailbox.HasUserAcceptedEULA();
            }
            return flag;
        }
        #endregion //HasUserAcceptedEULAFlag

        #region HeartbeatMsgHash
        /// <summary>
        /// Reads the stored hash under the lock.
        /// </summary>
        public string GetHeartbeatMsgHash()
        {
            string hashMsg;
            lock (_syncObj)
            {
                hashMsg = _mailbox.GetHeartbeatMsgHash();
            }
            return hashMsg;
        }

        /// <summary>
        /// The == operator on strings compares ordinally and accepts nulls, so only a different
        /// value, or a change between null and non-null, is written.
        /// </summary>
        public Results SetHeartbeatMsgHash(string heartbeatMsg)
        {
            Results result = Results.Failure;

            if (heartbeatMsg == GetHeartbeatMsgHash())
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetHeartbeatMsgHash equal, heartbeatMsg:" + heartbeatMsg);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetHeartbeatMsgHash(heartbeatMsg);
                    Utils.Log.TempLog("MainMailBox Leave SetHeartbeatMsgHash update ret:" + result + ", heartbeatMsg:" + heartbeatMsg);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        #endregion //HeartbeatMsgHash

        #region DiagsLogNumber
        public string GetDiagsLogNumber()
        {
            string nr;
            lock (_syncObj)
            {
                nr = _mailbox.GetDiagsLogNumber();
            }
            return nr;
        }

        /// <summary>
        /// Same comparison as SetHeartbeatMsgHash: ordinal, null-accepting, and a write only on a
        /// difference.
        /// </summary>
        public Results SetDiagsLogNumber(string nr)
        {
            Results result = Results.Failure;

            if (nr == GetDiagsLogNumber())
            {
                result = Results.Success;
                Utils.Log.TempLog("MainMailBox Leave SetDiagsLogNumber equal, nr:" + nr);
            }
            else
            {
                lock (_syncObj)
                {
                    result = _mailbox.SetDiagsLogNumber(nr);
                    Utils.Log.TempLog("MainMailBox Leave SetDiagsLogNumber update ret:" + result + ", nr:" + nr);
                    if ((int)result == (int)Results.Success)
                    {
                        OnMailboxDataUpdated();
                    }
                }
            }
            return result;
        }
        #endregion //DiagsLogNumber

        /// <summary>
        /// Returns null until a mailbox has been installed; otherwise it uses the wrapped mailbox's
        /// text. It reads the field without the lock.
        /// </summary>
        public override string ToString()
        {
            string info = null;
            if (null != _mailbox)
            {
                info = _mailbox.ToString();
            }
            return info;
        }

        /// <summary>
        /// Records one more change. Every setter calls it only after the underlying mailbox
        /// returned Success, and always inside _syncObj.
        /// </summary>
        private void OnMailboxDataUpdated()
        {
            _updateCounter++;
            // When the debug switch is on, each change is written at once to the configured
            // target. The counter is not cleared here, so the next periodic pass writes again.
            if (ExcalDebugSwitcher.FlushMailboxDataAtOnceIfChanged(false))
            {
                bool flushed = FlushData(_flushTargetStorage, _flushTargetFormatType);
                Utils.Log.Info("FlushMailboxDataAtOnceIfChanged is true, FlushData at once. Successful:"+ flushed.ToString());
                Utils.Log.ErrorIf(flushed, "Failed to FlushData in OnMailboxDataUpdated");
            }
        }

        /// <summary>
        /// shrink the size to make sure serialized data fit the limit.
        /// </summary>
        /// <param name="mailbox"></param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        private static bool shrinkMailboxData(IMailBox mailbox)
        {
            // Removes a single entry per call: the last Wi-Fi network while any remain, otherwise
            // the last Windows user. It returns false when the mailbox is null, both lists are
            // empty or the setter fails, which ends the retry loop in FlushData.
            Utils.Log.Debug("shrinkMailboxData enter");
            bool isSucceeded = false;
            if (null == mailbox)
            {
                Utils.Log.Fatal("shrinkMailboxData mailbox is null!");
            }
            else
            {
                Results rs;
                List<WifiNetwork> wifiLst = mailbox.GetWifiNetworks();
                if (null != wifiLst && 0 < wifiLst.Count)
                {
                    Utils.Log.Warning("WIFI will be removed to shrink size. current count:" + wifiLst.Count + ", Removed WIFI:" + wifiLst[wifiLst.Count - 1]);
                    // bindToWifiNetwork and AddAWifiNetwork insert new networks at index 0, so the
                    // entry removed is the one at the far end of that order.
                    wifiLst.RemoveAt(wifiLst.Count - 1);
                    rs = mailbox.SetWifiNetworks(wifiLst);
                    isSucceeded = (rs == Results.Success);
                }
                else
                {
                    List<WindowsUserSettings> winUserLst = mailbox.GetWindowsUsers();
                    if (null != winUserLst && 0 < winUserLst.Count)
                    {
                        Utils.Log.Warning("User will be removed to shrink size. current count:" + winUserLst.Count + ", Removed User:" + winUserLst[winUserLst.Count - 1]);
                        winUserLst.RemoveAt(winUserLst.Count - 1);
                        rs = mailbox.SetWindowsUsers(winUserLst);
                        isSucceeded = (rs == Results.Success);
                    }
                    else
                    {
                        Utils.Log.Fatal("Both WIFI and User is empty, can't be shrinked.");
                        isSucceeded = false;
                    }
                }
            }

            Utils.Log.Debug("shrinkMailboxData exit isSuccessful:" + isSucceeded.ToString());
            return isSucceeded;
        }

        #region SOSRepairSessionID

        /// <summary>
        /// Reads the stored session ID under the lock.
        /// </summary>
        public uint GetSOSRepairSessionID()
        {
            uint id;
            lock (_syncObj)
            {
                id = _mailbox.GetSOSRepairSessionID();
            }
            return id;
        }

        /// <summary>
        /// Unlike the setters above, this reads, compares and writes inside one lock section. An
        /// equal ID returns Success without counting a change.
        /// </summary>
        public Results SetSOSRepairSessionID(uint sessionID)
        {
            Results result = Results.Failure;
            {
                lock (_syncObj)
                {
                    bool isEqua = false;
                    if (_mailbox.GetSOSRepairSessionID() == sessionID)
                    {
                        isEqua = true;
                    }

                    if (isEqua)
                    {
                        result = Results.Success;
                    }
                    else
                    {
                        result = _mailbox.SetSOSRepairSessionID(sessionID);
                        if ((int)result == (int)Results.Success)
                        {
                            OnMailboxDataUpdated();
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        #region SOSRepairTimeStamp

        /// <summary>
        /// Reads the stored timestamp under the lock.
        /// </summary>
        public long GetSOSRepairTimeStamp()
        {
            long id;
            lock (_syncObj)
            {
                id = _mailbox.GetSOSRepairTimeStamp();
            }
            return id;
        }

        /// <summary>
        /// The ticks are compared exactly, so values even one tick apart are written and counted as
        /// a change.
        /// </summary>
        public Results SetSOSRepairTimeStamp(long utcTimeTicks)
        {
            Results result = Results.Failure;
            {
                lock (_syncObj)
                {
                    bool isEqua = false;
                    if (_mailbox.GetSOSRepairTimeStamp() == utcTimeTicks)
                    {
                        isEqua = true;
                    }

                    if (isEqua)
                    {
                        result = Results.Success;
                    }
                    else
                    {
                        result = _mailbox.SetSOSRepairTimeStamp(utcTimeTicks);
                        if ((int)result == (int)Results.Success)
                        {
                            OnMailboxDataUpdated();
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        #region SOSRepairAttempts

        /// <summary>
        /// Reads the stored attempt count under the lock.
        /// </summary>
        public uint GetSOSRepairAttempts()
        {
            uint id;
            lock (_syncObj)
            {
                id = _mailbox.GetSOSRepairAttempts();
            }
            return id;
        }

        /// <summary>
        /// Compares and writes in one lock section, as SetSOSRepairSessionID does.
        /// </summary>
        public Results SetSOSRepairAttempts(uint attempt)
        {
            Results result = Results.Failure;
            {
                lock (_syncObj)
                {
                    bool isEqua = false;
                    if (_mailbox.GetSOSRepairAttempts() == attempt)
                    {
                        isEqua = true;
                    }

                    if (isEqua)
                    {
                        result = Results.Success;
                    }
                    else
                    {
                        result = _mailbox.SetSOSRepairAttempts(attempt);
                        if ((int)result == (int)Results.Success)
                        {
                            OnMailboxDataUpdated();
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        #region SOSRepairStatus

        /// <summary>
        /// Reads the stored repair status under the lock.
        /// </summary>
        public SosRepairStatus GetSOSRepairStatus()
        {
            SosRepairStatus type;
            lock (_syncObj)
            {
                type = _mailbox.GetSOSRepairStatus();
            }
            return type;
        }

        /// <summary>
        /// Compares the enum value with the stored one and writes in the same lock section only
        /// when they differ.
        /// </summary>
        public Results SetSOSRepairStatus(SosRepairStatus type)
        {
            Results result = Results.Failure;
            {
                lock (_syncObj)
                {
                    bool isEqua = false;
                    if (_mailbox.GetSOSRepairStatus() == type)
                    {
                        isEqua = true;
                    }

                    if (isEqua)
                    {
                        result = Results.Success;
                    }
                    else
                    {
                        result = _mailbox.SetSOSRepairStatus(type);
                        if ((int)result == (int)Results.Success)
                        {
                            OnMailboxDataUpdated();
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        #region LastPassedSessionId

        /// <summary>
        /// Reads the stored last passed session ID under the lock.
        /// </summary>
        public uint GetLastPassedRepairSessionID()
        {
            uint id;
            lock (_syncObj)
            {
                id = _mailbox.GetLastPassedRepairSessionID();
            }
            return id;
        }

        /// <summary>
        /// Compares against GetLastPassedRepairSessionID's stored value and writes only a different
        /// ID, all in one lock section.
        /// </summary>
        public Results SetLastPassedSOSRepairSessionID(uint sessionID)
        {
            Results result = Results.Failure;
            {
                lock (_syncObj)
                {
                    bool isEqua = false;
                    if (_mailbox.GetLastPassedRepairSessionID() == sessionID)
                    {
                        isEqua = true;
                    }

                    if (isEqua)
                    {
                        result = Results.Success;
                    }
                    else
                    {
                        result = _mailbox.SetLastPassedSOSRepairSessionID(sessionID);
                        if ((int)result == (int)Results.Success)
                        {
                            OnMailboxDataUpdated();
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Static helper that edits a caller's list: it moves or adds ap to the front and keeps at
        /// most 10 entries. A null ap leaves the list untouched, and a null list is replaced
        /// through the ref parameter with a new one.
        /// </summary>
        public static void bindToWifiNetwork(Mailbox.WifiNetwork ap, ref List<Mailbox.WifiNetwork> wifiLst)
        {
            if (null == ap)
            {
                return;
            }

            if (null == wifiLst)
            {
                wifiLst = new List<WifiNetwork>();
            }

            // The SSID match ignores case, so binding "HOME" replaces an existing "Home" entry
            // instead of adding a second one.
            int indexInList = wifiLst.FindIndex(x => String.Compare(x.SSID, ap.SSID, true) == 0);
            if (indexInList >= 0)
            {
                wifiLst.RemoveAt(indexInList);
            }
            wifiLst.Insert(0, ap);

            int AP_COUNT = wifiLst.Count();
            // Example: with 10 entries and a new SSID, the insert gives 11, and RemoveRange(10, 1)
            // drops the last one. Re-binding an SSID already in the list keeps the count
            // unchanged.
            if (AP_COUNT > 10)
            {
                wifiLst.RemoveRange(10, AP_COUNT - 10);
            }
        }

        /// <summary>
        /// Adds a network to the stored list or updates the one with the same SSID, then writes the
        /// list back. Everything runs under one lock.
        /// </summary>
        public void AddAWifiNetwork(Mailbox.WifiNetwork argWifiNetwork)
        {
            lock (_syncObj)
            {
                List<WifiNetwork> lstWifi = _mailbox.GetWifiNetworks();
                if (null == lstWifi)
                {
                    lstWifi = new List<WifiNetwork>();
                }

                // This match is case-sensitive, unlike bindToWifiNetwork, so "Home" and "HOME"
                // become two separate entries here.
                WifiNetwork wifiFound = lstWifi.Find(x => x.SSID == argWifiNetwork.SSID);

                if (null == wifiFound)
                {
                    // Index 9 is removed before inserting at the front. A list of 10 stays at 10,
                    // but a longer list keeps its length: 12 entries drop to 11, then return to
                    // 12.
                    if (lstWifi.Count >= 10)
                    {
                        lstWifi.RemoveAt(9);
                    }

                    lstWifi.Insert(0, argWifiNetwork);
                }
                else
                {
                    // An existing entry keeps its position; only its password and security are
                    // replaced.
                    wifiFound.Password = argWifiNetwork.Password;
                    wifiFound.Security = argWifiNetwork.Security;
                } //else - if (null == wifiFound)

                // The list is written back and counted as a change even when the update left the
                // fields as they were.
                if ((int)_mailbox.SetWifiNetworks(lstWifi) == (int)Results.Success)
                {
                    OnMailboxDataUpdated();
                }
            }


        } // end function AddAWifiNetwork
    }
}
