/*
 * Keeps a small JSON status file, under the torritix\audit folder of the system drive, that
 * records which audit installer runs next and whether each earlier one succeeded. Each of the four
 * public methods first takes the same named global mutex with a 500 ms wait, so that processes
 * sharing that name take turns on the file. Each then reads, changes or deletes the file and
 * releases the mutex. The constructor creates the file when it is missing, and only an instance
 * can record results. The static methods only read or remove the file, and they resolve its path
 * themselves.
 */
using utilities;

using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace OSRIUtils
{
    public class AuditInstallerAdadpter
    {
        /// <summary>
        /// Relative folder, joined to the system drive root to form the directory that holds the
        /// status file.
        /// </summary>
        private const string AUDIT_STATUS_JSON_PATH = @"torritix\audit";
        private const string AUDIT_STATUS_JSON_NAME = @"status.json";

        /// <summary>
        /// Name of the mutex shared by every process that touches the status file; the Global\
        /// prefix puts it in the session-wide namespace, and changing the text would give those
        /// processes separate locks.
        /// </summary>
        private const string FM_MUTEXT_TEXT_NAME = @"Global\{DMBFMMu-35C3408D-717A-4BFF-9BC6-FF5DDB803716-sU%$@*G11}";

        /// <summary>
        /// Full path of the status file, shared by all instances and static calls; the constructor
        /// always sets it, while the static methods fill it only when it is still null or empty.
        /// </summary>
        private static string s_statusDataPath;

        /// <summary>
        /// Wait limit for the mutex: after 500 ms without the lock a caller gives up and reports
        /// failure instead of blocking.
        /// </summary>
        private const int TIMEOUT_FM_INIT_MS = 500;
        
        /// <summary>
        /// Creating an instance resolves the path and creates the folder and a starting file,
        /// outside the mutex, before any result can be recorded.
        /// </summary>
        public AuditInstallerAdadpter()
        {
            InitializeStatusData();
        }

        /// <summary>
        /// Set result of installation
        /// </summary>
        /// <param name="argCurrentIndex">Index of installation</param>
        /// <param name="argInstallationSucceed">True or false of result</param>
        /// <returns></returns>
        public bool UpdateInstallationStatus(int argCurrentIndex, bool argInstallationSucceed, out string errorMessage)
        {
            errorMessage = string.Empty;

            Mutex mu = null;
            try
            {
                // Constructing the Mutex does not acquire it. An abandoned-mutex case surfaces
                // from the wait instead, which WaitForMutex handles.
                mu = new Mutex(false, FM_MUTEXT_TEXT_NAME);
            }
            catch (AbandonedMutexException)
            {
            }

            // The mutex is null only when its construction threw AbandonedMutexException; both
            // failure branches below set the same message and return false.
            if (mu != null)
            {
                if (WaitForMutex(mu))
                {
                    // Stays false unless both the read and the save succeed.
                    bool opRes = false;

                    try
                    {
                        // Starting from a default datum means a file whose text is empty yields
                        // index 0 and no results, and the update then builds on those defaults.
                        AuditInstallerStatusDatum auditStatusDatum = new AuditInstallerStatusDatum();

                        if (GetStatusData(ref auditStatusDatum, out errorMessage))
                        {
                            // The stored index points past the installer just reported, while the
                            // result is appended at the end, so its position is the count of
                            // earlier reports, not argCurrentIndex. Example: from index 0 and
                            // results [], a call with (0, true) stores index 1 and [true]; then
                            // (1, false) stores index 2 and [true, false].
                            auditStatusDatum.CurrentInstallerIndex = argCurrentIndex + 1;

                            bool[] arrayInstallationResults = auditStatusDatum.InstallationResults;
                            // Array.Resize puts the values into a new array one element longer, so
                            // that array must be assigned back to the datum before saving.
                            Array.Resize<bool>(ref arrayInstallationResults, arrayInstallationResults.Length + 1);
                            arrayInstallationResults[arrayInstallationResults.Length - 1] = argInstallationSucceed;

                            auditStatusDatum.InstallationResults = arrayInstallationResults;

                            // The file is rewritten only when the read succeeded; a read failure
                            // leaves it untouched and returns false with the read error.
                            opRes = SaveStatusData(auditStatusDatum, out errorMessage);
                        }
                    }
                    finally
                    {
                        // The lock is released on every path that acquired it before returning,
                        // even when an exception is thrown inside.
                        mu.ReleaseMutex();
                    }

                    // Returned after the release, so true means the new JSON was written while the
                    // lock was held.
                    return opRes;
                }
                else
                {
                    // Reached when another holder keeps the mutex past the 500 ms limit.
                    errorMessage = @"System was unable to update status file.";
                    return false;
                }
            }
            else
            {
                errorMessage = @"System was unable to update status file.";
                return false;
            }
        }

        /// <summary>
        /// Who is using path: \torritix\audit\status.json on the system drive
        /// 1. This installer(Audit installer) as writer
        /// 2. OOBE proxy as reader
        /// 3. main task as writer or remover
        /// It writes like below format.
        /// {"CurrentInstallerIndex":0}
        /// 
        /// Installling process will be 
        /// file doesn't exist: not start
        /// 
        /// If mutex fail to initialze, will return fail status.
        /// </summary>
        /// <param name="argCurrentStatusIndex"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static AuditInstllationStatus GetCurrentStatusIndex(out int argCurrentStatusIndex, out string errorMessage)
        {
            // -1 is what the caller sees on every path that does not read the file successfully.
            argCurrentStatusIndex = -1;
            errorMessage = string.Empty;

            Mutex mu = null;
            try
            {
                mu = new Mutex(false, FM_MUTEXT_TEXT_NAME);
            }
            catch (AbandonedMutexException)
            {
            }

            if (mu != null)
            {
                if (WaitForMutex(mu))
                {
                    // A static caller may run without any instance having set the path, so the
                    // path is built here once the lock is held.
                    InitializeStatusDataPath();

                    AuditInstllationStatus opRes = AuditInstllationStatus.Failed;
                    try
                    {

                        // A missing file is a valid state, reported as Unstarted rather than as an
                        // error, and it leaves errorMessage empty.
                        if (!File.Exists(s_statusDataPath))
                        {
                            opRes = AuditInstllationStatus.Unstarted;
                        }
                        else
                        {
                            AuditInstallerStatusDatum auditStatusDatum = new AuditInstallerStatusDatum();
                            if (GetStatusData(ref auditStatusDatum, out errorMessage))
                            {
                                // The caller gets the index of the next installer, as stored by
                                // the most recent UpdateInstallationStatus.
                                argCurrentStatusIndex = auditStatusDatum.CurrentInstallerIndex;
                                opRes = AuditInstllationStatus.Succeed;
                            }
                            else
                            {
                                opRes = AuditInstllationStatus.Failed;
                            }
                        }
                    }
                    finally
                    {
                        mu.ReleaseMutex();
                    }

                    return opRes;
                }
                else
                {
                    errorMessage = @"System was unable to access status file.";
                    return AuditInstllationStatus.Failed;
                }
            }
            else
            {
                errorMessage = @"System was unable to access status file.";
                return AuditInstllationStatus.Failed;
            }
        }

        /// <summary>
        /// Reads the stored success flag of one earlier installer by its position in the results
        /// list, under the same mutex and with the same Unstarted and Failed rules as
        /// GetCurrentStatusIndex.
        /// </summary>
        public static AuditInstllationStatus GetInstallationResult(int argInstallerIndex, out bool argInstallerResult, out string errorMessage)
        {
            errorMessage = string.Empty;
            argInstallerResult = false;

            Mutex mu = null;
            try
            {
                mu = new Mutex(false, FM_MUTEXT_TEXT_NAME);
            }
            catch (AbandonedMutexException)
            {
            }

            if (mu != null)
            {
                if (WaitForMutex(mu))
                {
                    InitializeStatusDataPath();

                    AuditInstllationStatus opRes = AuditInstllationStatus.Failed;
                    try
                    {
                        if (!File.Exists(s_statusDataPath))
                        {
                            opRes = AuditInstllationStatus.Unstarted;
                        }
                        else
                        {
                            AuditInstallerStatusDatum auditStatusDatum = new AuditInstallerStatusDatum();
                            if (GetStatusData(ref auditStatusDatum, out errorMessage))
                            {
                                // The index is checked against the stored list. Example: with
                                // results [true, false], index 1 yields false with Succeed, while
                                // index 2 or -1 leaves Failed and sets the range message.
                                if (argInstallerIndex < 0 || argInstallerIndex >= auditStatusDatum.InstallationResults.Length)
                                {
                                    errorMessage = @"Index of installer is out of the range of the installer list.";
                                }
                                else
                                {
                                    argInstallerResult = auditStatusDatum.InstallationResults[argInstallerIndex];
                                    opRes = AuditInstllationStatus.Succeed;
                                }
                            }
                        }
                    }
                    finally
                    {
                        mu.ReleaseMutex();
                    }

                    return opRes;
                }
                else
                {
                    errorMessage = @"System was unable to access status file.";
                    return AuditInstllationStatus.Failed;
                }
            }
            else
            {
                errorMessage = @"System was unable to access status file.";
                return AuditInstllationStatus.Failed;
            }
        }
        
        /// <summary>
        /// Remove status data file
        /// </summary>
        public static void RemoveStatusData()
        {
            Mutex mu = null;
            try
            {
                mu = new Mutex(false, FM_MUTEXT_TEXT_NAME);
            }
            catch (AbandonedMutexException)
            {
            }

            if (mu != null)
            {
                if (WaitForMutex(mu))
                {
                    // The path may still be unset if no instance exists in this process, so it is
                    // resolved before the delete.
                    InitializeStatusDataPath();

                    // A failed delete is reported only through the log; the method has no return
                    // value.
                    if (!FileUtils.DeleteFileQuietly(s_statusDataPath))
                    {
                        Utils.Log.Error(string.Format("System was unable to delete audit status file at {0}.", s_statusDataPath));
                    }

                    mu.ReleaseMutex();
                }
                else
                {
                    Utils.Log.Error(string.Format("System was unable to delete audit status file at {0}.", s_statusDataPath));
                }
            }
            else
            {
                Utils.Log.Error(string.Format("System was unable to delete audit status file at {0}.", s_statusDataPath));
            }
        }

        
        /// <summary>
        /// Initialize status data path, create file if not exist
        /// </summary>
        private void InitializeStatusData()
        {
            // The path is built in two steps so the folder can be created before the file name is
            // appended.
            s_statusDataPath = Path.Combine(Utils.GetSystemDrive(), AUDIT_STATUS_JSON_PATH);

            if (!Directory.Exists(s_statusDataPath))
            {
                Directory.CreateDirectory(s_statusDataPath);
            }

            s_statusDataPath = Path.Combine(s_statusDataPath, AUDIT_STATUS_JSON_NAME);

            // Only a missing file is seeded; an existing one keeps its index and results, so
            // constructing a new instance does not reset progress. The seed is written as index 0
            // with an empty results array.
            if (!File.Exists(s_statusDataPath))
            {
                AuditInstallerStatusDatum statusDatum = new AuditInstallerStatusDatum();
                statusDatum.CurrentInstallerIndex = 0;

                string errorMessage = string.Empty;
                if (SaveStatusData(statusDatum, out errorMessage))
                {
                    Utils.Log.Info(@"Audit installer status was initialized.");
                }
                else
                {
                    Utils.Log.Error(@"System failed to initialize audit installer status. Error: " + errorMessage);
                }
            }
        }

        /// <summary>
        /// Waits for the mutex; an abandoned mutex is still acquired by the caller.
        /// </summary>
        private static bool WaitForMutex(Mutex argMutex)
        {
            try
            {
                // WaitOne returns false after the 500 ms limit, which every caller treats as
                // failure.
                return argMutex.WaitOne(TIMEOUT_FM_INIT_MS);
            }
            catch (AbandonedMutexException)
            {
                // The abandoned wait still grants ownership, so returning true lets the caller's
                // single release match this acquisition.
                return true;
            }
        }

        /// <summary>
        /// Initialize status data path
        /// </summary>
        private static void InitializeStatusDataPath()
        {
            // Fills only an unset path, so a value set by the constructor is kept; unlike
            // InitializeStatusData, it creates neither the folder nor the file.
            if (string.IsNullOrEmpty(s_statusDataPath))
            {
                s_statusDataPath = Path.Combine(Utils.GetSystemDrive(), AUDIT_STATUS_JSON_PATH);
                s_statusDataPath = Path.Combine(s_statusDataPath, AUDIT_STATUS_JSON_NAME);
            }
        }

        /// <summary>
        /// Initial file I/O and read file to get status data
        /// </summary>
        /// <param name="argStatusData"></param>
        /// <returns></returns>
        private static bool GetStatusData(ref AuditInstallerStatusDatum argStatusData, out string errorMessage)
        {
            // The two reading methods check for a missing file earlier and report Unstarted, so
            // this message reaches callers only through UpdateInstallationStatus.
            if (File.Exists(s_statusDataPath) == false)
            {
                errorMessage = @"Installation has not been started yet.";
                return false;
            }

            // The reader is opened before the try, so an exception thrown while opening leaves
            // this method rather than becoming an error message.
            StreamReader sr = new StreamReader(path: s_statusDataPath, encoding: Encoding.Default);
            string jsonString = string.Empty;

            errorMessage = string.Empty;

            bool opResult = false;
            try
            {
                jsonString = sr.ReadToEnd();
                opResult = true;
            }
            catch (Exception exception)
            {
                errorMessage = @"Error occured when read audit installer status data. Error: " + exception.Message;
            }
            finally
            {
                sr.Close();
            }

            // Empty text still returns true but leaves argStatusData as it was passed, which is
            // why every caller passes a fresh default datum.
            if (opResult && !string.IsNullOrEmpty(jsonString))
            {
                // The serializer reads from a stream, so the text is turned back into UTF-8 bytes
                // in memory.
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
                DataContractJsonSerializer statusDatumJson = new DataContractJsonSerializer(typeof(AuditInstallerStatusDatum));
                // ReadObject throws on text that is not valid JSON for this type; this method does
                // not catch that, so it reaches the caller, whose finally block still releases the
                // mutex.
                argStatusData = statusDatumJson.ReadObject(memoryStream) as AuditInstallerStatusDatum;
                memoryStream.Close();
            }

            return opResult;
        }

        /// <summary>
        /// Initial file I/O and write JSON string to file
        /// </summary>
        /// <param name="argStatusData"></param>
        /// <returns></returns>
        private bool SaveStatusData(AuditInstallerStatusDatum argStatusData, out string errorMessage)
        {
            errorMessage = string.Empty;

            bool opResult = false;

            string jsonString = string.Empty;
            // The datum is serialized into memory first, so the file is opened only once the JSON
            // text is ready.
            using (var memoryStream = new MemoryStream())
            {
                var statusDatumJson = new DataContractJsonSerializer(typeof(AuditInstallerStatusDatum));
                // Data members are written in name order, for example
                // {"CurrentInstallerIndex":1,"InstallationResults":[true]}.
                statusDatumJson.WriteObject(memoryStream, argStatusData);
                byte[] jsonByte = memoryStream.ToArray();
                memoryStream.Close();

                jsonString = Encoding.UTF8.GetString(jsonByte, 0, jsonByte.Length);
            }

            // append: false truncates the file, so each save replaces the whole content.
            using (StreamWriter sw = new StreamWriter(path: s_statusDataPath, append: false, encoding: Encoding.Default))
            {
                try
                {
                    sw.Write(jsonString);
                    // Only a completed write counts as success; the writer is created outside the
                    // try, so an exception while opening the file goes to the caller.
                    opResult = true;
                }
                catch (Exception exception)
                {
                    errorMessage = @"Error occured when write audit installer status data. Error: " + exception.Message;
                }
                finally
                {
                    sw.Close();
                }
            }

            return opResult;
        }

    }
}
