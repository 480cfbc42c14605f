/*
 * Wraps a system helper factory so callers can read and write a firmware mailbox stored across a
 * range of flash pages, and query or change firmware settings such as SOS enablement, BIOS Connect
 * state and system identifiers. One lazily created instance runs Initialize on creation, passing
 * the WMI flag set beforehand through SetSupportWMI. Firmware calls other than GetMailboxSize are
 * serialized by one named mutex shared across processes, which each method releases in a finally
 * block. Mailbox size is page size times page count. Reads concatenate pages in index order;
 * writes zero-pad the data to that size and store it page by page.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

// This Class use singleton defined by factory.
namespace Mailbox
{
    public class DiagDriverBridge
    {
        /// <summary>
        /// Smallest mailbox, in bytes, that GetMailboxSize accepts. For example, 512-byte pages
        /// times 8 pages gives exactly 4096 and passes, while 4 such pages give 2048 and fail.
        /// </summary>
        private const int min_mailbox_storage_bytes = 4096;
        /// <summary>
        /// Name of the system-wide mutex, so every process that opens a mutex with this name shares
        /// the same lock.
        /// </summary>
        private const string MutexGUID = "{67798495-57AF-4399-9E11-816916690FED}";
        private SystemHelper.SystemHelperFactory factory;

        /// <summary>
        /// Takes effect only if called before a successful Initialize, because Initialize returns
        /// early once initialization has succeeded and then never reads the flag again.
        /// </summary>
        public static void SetSupportWMI(bool supported)
        {
            _supportWMI = supported;
        }

        // Return if completed initialzing
        public bool Initialized
        {
            get { return _initialized; }
        }

        #region Public Enums (...)
        /// <summary>
        /// Numeric values rise with capability, in the order GetBiosCapsLevel assigns them.
        /// </summary>
        public enum BiosCapsLevel
        {
            UnsupportedPrebootFlows=0,
            SupportPrebootFlows = 1,
            SupportBootToSOS = 2
        }

        public enum BCActivateState
        {
            DEACTIVATE = 0,
            LAUNCHPAD = 1,
            FULL = 2
        }

        #endregion

        #region single_pattern

        /// <summary>
        /// Protected so instances come from Instance or a subclass. It only takes the shared
        /// factory and leaves initialization to Initialize.
        /// </summary>
        protected DiagDriverBridge()
        {
            factory = SystemHelper.SystemHelperFactory.Instance;
        }

        //singleton method: support multiple threading
        private static Mutex _mut = new Mutex(false, MutexGUID);
        private static DiagDriverBridge _instance = null;
        /// <summary>
        /// In-process lock used only to create the instance. It is separate from _mut, which guards
        /// firmware calls across processes.
        /// </summary>
        private static readonly object _mutex = new object();
        public static DiagDriverBridge Instance
        {
            get
            {
                // if not initialized
                utilities.Utils.Log.Debug("DiagDriverBridge.Instance enter");
                // Double-checked lock: the outer test skips locking once the instance exists, and
                // the inner test stops two threads that both saw null from creating two instances.
                // If Initialize fails, the instance is still stored, with Initialized false.
                if (null == _instance)
                {
                    lock (_mutex)
                    {
                        if (null == _instance)
                        {
                            utilities.Utils.Log.Debug("DiagDriverBridge.Instance before new DiagDriverBridge()");
                            _instance = new DiagDriverBridge();
                            utilities.Utils.Log.Debug("DiagDriverBridge.Instance before Initialize");
                            _instance.Initialize();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Static, so Initialized reports state shared by any instance. It is set only in
        /// Initialize's finally block, to the outcome of the latest attempt.
        /// </summary>
        private static bool _initialized = false;
        private static bool _supportWMI = true;
        /// <summary>
        /// Returns true at once if an earlier attempt succeeded. Otherwise it initializes the
        /// factory under _mut and records the outcome. A thrown exception is logged and yields
        /// false, and the mutex is still released, so a later call can retry.
        /// </summary>
        public bool Initialize()
        {
            utilities.Utils.Log.Debug("DiagDriverBridge.Initialize enter. Initialized:" + Initialized + ", supportWMI:" + _supportWMI);
            if (Initialized)
                return true;
            bool isSuccess = false;
            _mut.WaitOne();
            utilities.Utils.Log.Debug("DiagDriverBridge.Initialize after _mut.WaitOne()");
            try
            {
                // 1: initialize system heleper factory which is the entry of all BE features
                factory.Initializer(_supportWMI);

                utilities.Utils.Log.Debug("DiagDriverBridge.Initialize after factory.Initializer()");
                
                isSuccess = true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(string.Format("DATokenViewer Main Exception: '{0}'", ex.ToString()));
            }
            finally
            {
                _initialized = isSuccess;
                _mut.ReleaseMutex();
            }

            utilities.Utils.Log.Debug("Dump log for SystemHelperFactory: " + SystemHelper.SystemHelperFactory.GetLogMsg());
            utilities.Utils.Log.Debug("DiagDriverBridge.Initialize leave isSuccess:" + isSuccess);
            return isSuccess;
        }
        #endregion

        public void Cleanup()
        {
            //nothing to do
        }

        #region Mailbox Methods
        /// <summary>
        /// Does not take _mut and reads no pages; it derives the size from page size and page
        /// count. For example, 1024-byte pages and 4 pages give 4096, which passes. A missing
        /// interop or a product under 4096 leaves size 0 and returns false.
        /// </summary>
        public bool GetMailboxSize(out int size)
        {
            size = 0;
            bool isSuccess = false;
            var dbInt = factory.BiosInterop;
            int value = 0;

            if (null == dbInt)
            {
                utilities.Utils.Log.Fatal("GetMailboxSize failed since DBInterop is null!");
            }
            else
            {
                value = (dbInt.SOSPageSize) * (dbInt.SOSNumPages);
                if (min_mailbox_storage_bytes> value)
                {
                    utilities.Utils.Log.Fatal("GetMailboxSize failed for illegal size info: page size:" + (dbInt.SOSPageSize) + ". num of pages:" + (dbInt.SOSNumPages));
                }
                else
                {
                    size = value;
                    isSuccess = true;
                    utilities.Utils.Log.Debug("GetMailboxSize succeeded! Size:" + value);
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Reads pages from SOSPageIdxMin up to, but not including, SOSPageIdxMin plus SOSNumPages,
        /// appending each non-empty page in order. Null or empty pages are skipped, so the result
        /// can be shorter than the mailbox size. Any exception yields null.
        /// </summary>
        public byte[] ReadMailboxFromFlash()
        {
            byte[] data = null;
            var dbInt = factory.BiosInterop;
            _mut.WaitOne();
            try
            {
                using (MemoryStream ms = new MemoryStream((dbInt.SOSPageSize) * (dbInt.SOSNumPages) * 2))
                {
                    for (ushort i = (dbInt.SOSPageIdxMin); i < (dbInt.SOSPageIdxMin) + (dbInt.SOSNumPages); ++i)
                    {
                        // get sos cached mailbox data and write it to memory stream
                        byte[] buff = null;
                        buff = dbInt.GetSOSMailboxPage(i);
                        if (null != buff && 0 != buff.Length)
                        {
                            ms.Write(buff, 0, buff.Length);
                        }
                    }
                    data = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                data = null;
                utilities.Utils.Log.Error(string.Format("ReadMailboxFromFlash: Exception occurs while Reading Mailbox. Detail:" + ex.ToString() + "", new object[] { }));
            }
            finally
            {
                _mut.ReleaseMutex();
            }
            return data;
        }

        /// <summary>
        /// Rejects null, empty or oversized data. Shorter data is copied into a zeroed array of
        /// full mailbox size, so every page is written and trailing bytes become zero. Returns
        /// false if writing throws.
        /// </summary>
        public bool DumpMailboxToFlash(byte[] data)
        {
            var dbInt = factory.BiosInterop;
            int mailboxSize = (dbInt.SOSPageSize) * (dbInt.SOSNumPages);

            if ((null == data) || (data.Count() <= 0) || (data.Count() > mailboxSize))
            {
                utilities.Utils.Log.Error("DumpMailboxToFlash: Invalid 'data' parameter");
                return false;
            }

            byte[] data_2;

            // check if data takes up all space of storage by mailbox
            int fill = (int)(mailboxSize - data.Count());
            // Example: a 4096-byte mailbox and 1000 bytes of data give fill 3096, so bytes 1000 to
            // 4095 of the written image are zero.
            if (0 != fill)
            {
                data_2 = new byte[mailboxSize];
                data.CopyTo(data_2, 0);
            }
            else
            {
                data_2 = data; // same as data
            }

            // Writes the Cached data to flash pages.
            // Share a memory stream to additively write data into byte array page by page
            _mut.WaitOne();
            try
            {
                // The stream wraps the padded image, so successive reads take consecutive
                // page-sized slices of it.
                using (MemoryStream ms = new MemoryStream(data_2))
                {
                    // Writes the Cached data to flash pages.
                    // set header of flash page
                    ushort wHeader = (dbInt.SOSPageIdxMin);
                    // One page-sized buffer is reused. Clearing it before each read keeps bytes
                    // from the previous page out of a short final read.
                    byte[] buff = new byte[(int)(dbInt.SOSPageSize)];
                    // Writes page wHeader from the next SOSPageSize bytes, stopping when the
                    // stream is exhausted or after SOSNumPages pages. Because the image is padded
                    // to page count times page size, the page-count check normally ends the loop.
                    do
                    {
                        // clean the buffer for next page reading
                        Array.Clear(buff, 0, buff.Length);

                        // get data from stream
                        if (ms.Read(buff, 0, (int)(dbInt.SOSPageSize)) == 0)
                        {
                            break;
                        }

                        // write data to SOS flash pages
                        dbInt.SetSOSMailboxPage(wHeader, buff);

                        ++wHeader;
                    } while (wHeader != ((dbInt.SOSPageIdxMin) + (dbInt.SOSNumPages)));
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(string.Format("Exception occurs while dump to flash. Detail:" + ex.Message + "", new object[] { }));
                return false;
            }
            finally
            {
                _mut.ReleaseMutex();
            }
            // done.
            return true;
        }

        /// <summary>
        /// Writes a zero-filled image of the full mailbox size through DumpMailboxToFlash. Returns
        /// false if the size check fails, otherwise the result of the write.
        /// </summary>
        public bool ResetFlashMailbox()
        {
            bool bResult = false;
            int size = 0;
            byte[] array = null;

            // 0. get size of mailbox
            bResult = GetMailboxSize(out size);
            if (!bResult)
            {
                utilities.Utils.Log.Fatal("ResetFlashMailbox failed since failed to get mailbox size!");
            }
            else
            {
                // 1. create zero-filled array
                array = Enumerable.Repeat((byte)0x00, size).ToArray();

                // 2. reset flash mailbox 
                bResult = DumpMailboxToFlash(array);

                utilities.Utils.Log.Info("ResetFlashMailbox succeeded!");
            }
            return bResult;
        }

        /// <summary>
        /// Performs no action and always reports success.
        /// </summary>
        public bool SetOneTimeNextBoot()
        {
            return true;
        }
        #endregion


        #region SOS Methods
        /// <summary>
        /// The null-conditional chain returns null, not the empty default, when the factory or
        /// SystemInfo is null. Exceptions are logged and leave the empty string.
        /// </summary>
        public string GetServiceTag()
        {
            string strValue = string.Empty;
            _mut.WaitOne();
            try
            {
                strValue = factory?.SystemInfo?.GetServiceTag();
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(string.Format("Exception occurs while get service tag. Detail:" + ex.ToString() + "", new object[] { }));
            }
            finally
            {
                _mut.ReleaseMutex();
            }
            return strValue;
        }
        #endregion

        #region Bios Methods
        /// <summary>
        /// A missing factory or interop yields false through the null-coalescing operator.
        /// Exceptions from the call propagate after the mutex is released.
        /// </summary>
        public bool IsSosEnabled()
        {
            _mut.WaitOne();
            try
            {
                return factory?.BiosInterop?.IsSosEnabled()??false;
            }
            finally
            {
                _mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// This method and the mutex-guarded methods below release the mutex in a finally block,
        /// so a firmware call that throws does not leave it held.
        /// </summary>
        public bool SetSosEnabled(bool enabled)
        {
            _mut.WaitOne();
            try
            {
                bool success = factory.BiosInterop.SetSosEnabled(enabled);
                utilities.Utils.Log.Info("Sos status is set to:" + enabled);
                return success;
            }
            finally
            {
                _mut.ReleaseMutex();
            }
        }
        
        /// <summary>
        /// Exceptions propagate to the caller, and the log line runs only when the read succeeds.
        /// </summary>
        public bool IsBIOSConnectEnabled()
        {
            bool connected = false;
            _mut.WaitOne();
            try
            {
                connected = factory.BiosInterop.IsBiosConnectedEnabled();
            }
            finally
            {
                _mut.ReleaseMutex();
            }
            utilities.Utils.Log.Info("BiosConnected status is set to:" + connected);
            return connected;
        }

        /// <summary>
        /// The set result is only logged. The value returned is the BIOS Connect state read back.
        /// </summary>
        public bool EanbleBIOSConnected(bool enabled)
        {
            _mut.WaitOne();
            try
            {
                utilities.Utils.Log.Debug(factory.BiosInterop.SetBiosConnectedEnabled(enabled) ? "SetBiosConnectedEnabled success" : "SetBiosConnectedEnabled failure");
                bool result = factory.BiosInterop.IsBiosConnectedEnabled();
                utilities.Utils.Log.Info("BiosConnected status is set to:" + enabled);
                return result;
            }
            finally
            {
                _mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the state straight from the interop; exceptions propagate after the mutex is
        /// released.
        /// </summary>
        public BCActivateState GetBCActivateState()
        {
            _mut.WaitOne();
            try
            {
                return factory.BiosInterop.GetBCActivateState();
            }
            finally
            {
                _mut.ReleaseMutex();
            }
        }

        public void SetBCActivateState(BCActivateState state)
        {
            _mut.WaitOne();
            try
            {
                factory.BiosInterop.SetBCActivateState(state);
            }
            finally
            {
                _mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Logs only the exception message, without the stack trace, and returns the empty string
        /// on failure.
        /// </summary>
        public string GetBiosVersion()
        {
            string strValue = string.Empty;
            _mut.WaitOne();
            try
            {
                strValue = factory.SystemInfo.GetBiosVersion();
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(string.Format("Exception occurs while get bios version. Detail:" + ex.Message + "", new object[] { }));
                
            }
            finally
            {
                _mut.ReleaseMutex();
            }
            return strValue;
        }

        /// <summary>
        /// Returns the platform ID from SystemInfo, with the same null and exception handling as
        /// GetServiceTag.
        /// </summary>
        public string GetSystemID()
        {
            string strValue = string.Empty;
            _mut.WaitOne();
            try
            {
                strValue = factory?.SystemInfo?.GetBiosPlatformID();
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(string.Format("Exception occurs while get system ID. Detail:" + ex.ToString() + "", new object[] { }));
            }
            finally
            {
                _mut.ReleaseMutex();
            }
            return strValue;
        }

        public string GetMotherboardPPID()
        {
            string strValue = string.Empty;
            _mut.WaitOne();
            try
            {
                strValue = factory?.SystemInfo?.GetMotherboardPPID();
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(string.Format("Exception occurs while get motherboard PPID. Detail:" + ex.ToString() + "", new object[] { }));
            }
            finally
            {
                _mut.ReleaseMutex();
            }
            return strValue;
        }

        /// <summary>
        /// Checks the higher capability first, so boot-to-SOS support wins even if preboot flows
        /// are also supported. If neither is supported, the result is UnsupportedPrebootFlows.
        /// Exceptions propagate.
        /// </summary>
        public BiosCapsLevel GetBiosCapsLevel()
        {
            BiosCapsLevel eLevel = BiosCapsLevel.UnsupportedPrebootFlows;
            _mut.WaitOne();
            try
            {
                if (factory.BiosInterop.IsSupportBootToSOS())
                {
                    eLevel = BiosCapsLevel.SupportBootToSOS;
                }
                else if (factory.BiosInterop.IsSupportExcaliburPreboot())
                {
                    eLevel = BiosCapsLevel.SupportPrebootFlows;
                }
            }
            finally
            {
                _mut.ReleaseMutex();
            }
            return eLevel;
        }

        #endregion
    }
}
