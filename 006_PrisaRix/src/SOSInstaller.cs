/*
 * Installs packaged files onto three targets (the support partition, the running MainOS and the
 * EFI system partition) and records the outcome in one static InstallResultGenerator. start checks
 * every entry's checksum, then runs the support-partition, MainOS and ESP stages in that order.
 * Each partition stage mounts, copies the entries whose partition field matches, regenerates a
 * local manifest and unmounts. Mount points live in static fields that the mount helpers overwrite
 * with each finder's access path, so later copy, dump and unmount calls depend on an earlier
 * mount. Uninstall removes support-partition nodes and prunes mirrored directories against a list
 * of files to keep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using utilities;
using xmlhelper.Result;
using xmlhelper;

namespace PrisaRix
{
    public class sosinstaller
    {
        /// <summary>
        /// Stage outcome codes: zero for success and a distinct negative value for each failing
        /// stage. start treats GENERATE_LOCAL_MANIFEST_FAIL like success when deciding whether to
        /// run the next stage.
        /// </summary>
        public enum InternalInstallResult : int
        {
            SUCCESS = 0,
            MOUNT_FAIL = -1,
            INSTALL_DELLSUPPORT_FAIL = -2,
            INSTALL_ESP_FAIL = -3,
            GENERATE_LOCAL_MANIFEST_FAIL = -4,
            SET_SOSENABLE_FLAG_FAIL = -5,
            INSTALL_SOSWIM_FAIL = -6,
            INSTALL_WINREWIM_FAIL = -7,
            INSTALL_MAINOS_FAIL = -8,
        } // InternalInstallResult

        private const string _global_log_pref = @"[SOSINSTALLER] ";
        /// <summary>
        /// The finders are static and kept across calls, and try_cust_boot_config passes both to
        /// the boot configuration step, so that step sees whatever their last find call left.
        /// </summary>
        private static PartitionHelper.TorritixSupportFinder _ds_finder = new PartitionHelper.TorritixSupportFinder();
        private static PartitionHelper.ESPFinder _esp_finder = new PartitionHelper.ESPFinder();
        /// <summary>
        /// Mount points start at the finders' defaults and are replaced with access_path after each
        /// successful find; the unmount, copy and dump methods all read these fields.
        /// </summary>
        private static string _mp_dellsupport = PartitionHelper.TorritixSupportFinder.default_mp_dellsupport;
        private static string _mp_esp = PartitionHelper.ESPFinder.default_mp_esp;

        /// <summary>
        /// Lock object taken around each stage in start, so stage calls made through start from
        /// different threads of this process do not overlap.
        /// </summary>
        private static object _mutex = new object();
        /// <summary>
        /// One result builder for the whole process: every stage writes return codes and messages
        /// into it and start dumps it at the end, so values set by earlier calls persist into later
        /// dumps.
        /// </summary>
        private static InstallResultGenerator _gentor = new InstallResultGenerator();

        /// <summary>
        /// One file to install: source path, destination relative to its target, expected MD5 of
        /// the source and a driver-injection flag; the partition field decides which stage copies
        /// it.
        /// </summary>
        public struct InstallEntry
        {
            public string partition;
            public string src;
            public string dest;
            public string md5;
            public bool DriverInject;

            public InstallEntry(string in_part
                                , string in_src
                                , string in_dest
                                , string in_md5
                                , bool in_driverInject)
            {
                partition = in_part;
                src = in_src;
                dest = in_dest;
                md5 = in_md5;
                DriverInject = in_driverInject;
            }

            /// <summary>
            /// Compared with current-culture case-insensitive rules, so "mainos" matches as well.
            /// </summary>
            public bool IsMainOSInstallation() { return string.Equals(partition, "MainOS", StringComparison.CurrentCultureIgnoreCase); }
        } // InstallEntry

        public static InternalInstallResult try_mount_dellsupport()
        {
            string _log_pref = _global_log_pref + "TRYMOUNT-DELLSUPPORT: ";

            try
            {
                // A leftover mount directory is unmounted first so that find starts from a clean
                // mount point.
                if (Directory.Exists(_mp_dellsupport)) try_umount_dellsupport();
                _ds_finder.find();
                // Later copy, dump and unmount calls use this path instead of the default.
                _mp_dellsupport = _ds_finder.access_path;
            }
            catch (Exception ex) {
                // Any exception from the unmount or find is logged and reported as MOUNT_FAIL;
                // nothing is rethrown to the caller.
                MBLog.Logger.Error(_log_pref + "{0}\r\n{1}", ex.Message, ex.StackTrace);
                return InternalInstallResult.MOUNT_FAIL;
            }

            return InternalInstallResult.SUCCESS;
        } // try_mount_dellsupport

        public static InternalInstallResult try_mount_esp()
        {
            string _log_pref = _global_log_pref + "TRYMOUNT-ESP: ";
            
            try
            {
                // Same sequence as the support-partition mount, but failures are logged at fatal
                // level.
                if (Directory.Exists(_mp_esp)) try_umount_esp();
                _esp_finder.find();
                _mp_esp = _esp_finder.access_path;
            }
            catch (Exception ex) { 
                MBLog.Logger.Fatal(_log_pref + "{0}\r\n{1}", ex.Message, ex.StackTrace);
                return InternalInstallResult.MOUNT_FAIL;
            }

            return InternalInstallResult.SUCCESS;
        } // try_mount_esp

        public static void try_umount_dellsupport()
        {
            try
            {
                PartitionHelper.umount_dellsupport(_mp_dellsupport);
            }
            catch (Exception ex) {
                // If unmount throws, the mount directory is removed recursively and quietly, so
                // the next Directory.Exists check in the mount helpers does not find it.
                FileUtils.DeleteDirQuietly(_mp_dellsupport, /*recursive*/ true);
                MBLog.Logger.Fatal(_global_log_pref + "UMOUNT-FAIL: {0}\r\n{1}", ex.Message, ex.StackTrace);
            }
        } // try_umount_dellsupport

        public static void try_umount_esp()
        {
            try
            {
                PartitionHelper.umount_esp(_mp_esp);
            }
            catch (Exception ex) {
                MBLog.Logger.Fatal(_global_log_pref + "UMOUNT-FAIL: {0}\r\n{1}", ex.Message, ex.StackTrace);
                // Same fallback as the support-partition unmount, except that the log is written
                // before the directory is removed.
                FileUtils.DeleteDirQuietly(_mp_esp, /*recursive*/ true);
            }
        } // try_umount_esp

        public static InternalInstallResult try_dump_esp()
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "TRYDUMP-ESP: ";

            try
            {
                // A manifest failure is not fatal: it becomes a warning in the result, and the
                // returned GENERATE_LOCAL_MANIFEST_FAIL lets start continue.
                ManifestDumper.dump_esp(_mp_esp);
            }
            catch (Exception ex) {
                result = InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL;
                _gentor.add_warning_message(_log_pref + result.ToString());
                MBLog.Logger.Warn("{0} {1}\r\n{2}"
                                    , _log_pref
                                    , ex.Message
                                    , ex.StackTrace);
            }
            return result;
        } // try_dump_esp

        public static InternalInstallResult try_dump_dellsupport()
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "TRYDUMP-DELLSUPPORT: ";

            try
            {
                ManifestDumper.dump_dellsupport(_mp_dellsupport);
            }
            catch (Exception ex) {
                result = InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL;
                _gentor.add_warning_message(_log_pref + result.ToString());
                MBLog.Logger.Warn("{0} {1}\r\n{2}"
                                    , _log_pref
                                    , ex.Message
                                    , ex.StackTrace);
            }

            return result;
        } // try_dump_dellsupport

        /// <summary>
        /// Used when nothing is installed to the support partition but a delete was acted on. It
        /// mounts, regenerates the manifest and unmounts, and it also unmounts after a failed
        /// mount.
        /// </summary>
        public static InternalInstallResult force_scan_dellsupport()
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "FORCE-SCAN-DELLSUPPORT: ";

            MBLog.Logger.Info(_log_pref + "begin");

            result = try_mount_dellsupport();
            if (result != InternalInstallResult.SUCCESS)
            {
                try_umount_dellsupport();
                return result;
            }

            result = try_dump_dellsupport();

            try_umount_dellsupport();

            MBLog.Logger.Info(_log_pref + "end");

            return result;
        } // force_scan_dellsupport

        /// <summary>
        /// ESP counterpart of the forced support-partition scan, with the same mount, dump and
        /// unmount order.
        /// </summary>
        public static InternalInstallResult force_scan_esp()
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "FORCE-SCAN-ESP: ";
            
            MBLog.Logger.Info(_log_pref + "begin");

            result = try_mount_esp();
            if (result != InternalInstallResult.SUCCESS)
            {
                try_umount_esp();
                return result;
            }

            result = try_dump_esp();

            try_umount_esp();

            MBLog.Logger.Info(_log_pref + "end");

            return result;
        } // force_scan_esp

        public static bool needStartInstall(InstallEntry[] install_entries)
        {
            string _log_pref = _global_log_pref + "PRECHECK: ";

            try {
                // A null or empty list is a failure recorded as FAIL_UNKNOWN; on this path start
                // later writes SUCCESS over that code before dumping.
                if (install_entries == null || install_entries.Length == 0)
                { 
                    MBLog.Logger.Warn(_log_pref + "no entry to install");
                    _gentor.add_returncode(InstallResultCode.FAIL_UNKNOWN);
                    return false;
                }

                // Every source file must match its MD5 before anything is copied, and the first
                // mismatch stops the check with FAIL_CHECKSUM_ERROR. An exception, such as from an
                // unreadable file, returns false without setting a code.
                foreach (InstallEntry ie in install_entries) {
                    if (!Utils.isFileMD5Matched(ie.src, ie.md5)) {
                        MBLog.Logger.Error(_log_pref + "MD5 mismatch @ " + ie.src);
                        _gentor.add_returncode(InstallResultCode.FAIL_CHECKSUM_ERROR); // used for one or more file md5 mismatch
                        return false;
                    }
                }
            } catch (Exception ex) {
                MBLog.Logger.Error("{0} {1}\r\n{2}", _log_pref, ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        } // needStartInstall

        public static InternalInstallResult set_enablesos_flag(bool need_enablesos)
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "SET-SOSENABLER: ";

            string regSubkey = string.Empty;
            regSubkey = @"SOFTWARE\TORRITIX\SARemediation\SOSEnabler";

            try
            {
                // Opens the key writable in the process's default registry view and creates it if
                // it is absent. SetValue with a bool stores it as a string value, "True" or
                // "False".
                using (Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regSubkey, /* writable = */ true))
                {
                    if (subKey != null)
                    {
                        MBLog.Logger.Info(@"{0} {1} exists,  update value.", _log_pref, regSubkey);
                        subKey.SetValue("NeedEnable", need_enablesos);
                    }
                    else
                    {
                        MBLog.Logger.Info(@"{0} creating {1}", _log_pref, regSubkey);
                        using (Microsoft.Win32.RegistryKey newSubKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regSubkey))
                        {
                            if (newSubKey != null)
                                newSubKey.SetValue("NeedEnable", need_enablesos); // Name, Value
                            else {
                                throw new Exception("create subkey fail @ " + regSubkey);
                            }
                        } // using (Microsoft.Win32.RegistryKey newSubKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regSubkey))
                    }
                } // using (Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regSubkey, /* writable = */ true))
            }
            catch (Exception ex)
            {
                // Failure returns SET_SOSENABLE_FLAG_FAIL and sets FAIL_UNKNOWN, but start does
                // not inspect the returned value.
                result = InternalInstallResult.SET_SOSENABLE_FLAG_FAIL;
                MBLog.Logger.Error("{0} {1}\r\n{2}", _log_pref, ex.Message, ex.StackTrace);
                _gentor.add_warning_message(_log_pref + result.ToString());
                _gentor.add_returncode(InstallResultCode.FAIL_UNKNOWN);
            }
            return result;
        } // set_enablesos_flag
        
        public static InternalInstallResult install_to_mainos(InstallEntry[] install_entries)
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "INST-MAINOS: ";
            // A null list counts as zero and returns early, so the loop below never sees null.
            int installCount = install_entries != null ? install_entries.Count(e => e.IsMainOSInstallation()) : 0;

            MBLog.Logger.Info(_log_pref + "begin, count:" + installCount);
            
            if (installCount == 0) return InternalInstallResult.SUCCESS;
          
            try
            {
                foreach (InstallEntry ie in install_entries)
                {
                    if (ie.partition.Equals("MainOS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // After normalisation a leading separator is removed, so "\a\b.dll"
                        // becomes "a\b.dll" before it is checked and mapped to a local path.
                        string dest = Utils.UnifyFileFullName(ie.dest);

                        if (dest.StartsWith(Path.DirectorySeparatorChar.ToString()))
                            dest = dest.Substring(1);
                        
                        // not include the scripts and binaries
                        if (MainOSPartition.IsVaildMainOSFile(dest))
                        {
                            // Only destinations accepted by IsVaildMainOSFile are mapped and
                            // copied; any other entry is skipped without a log line.
                            dest = MainOSPartition.GetLocalFullPath(dest);
                            // inject re-used stage files into MainOSPartition
                            if (!Directory.Exists(Path.GetDirectoryName(dest)))
                                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            Utils.copy_entry(ie.src, dest);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The first exception ends the loop: later entries are not copied, and copies
                // already made stay in place.
                result = InternalInstallResult.INSTALL_MAINOS_FAIL;
                _gentor.add_returncode(InstallResultCode.FAIL_UNKNOWN);
                MBLog.Logger.Error("{0} {1}\r\n{2}", _log_pref, ex.Message, ex.StackTrace);
            }

            MBLog.Logger.Info(_log_pref + "end");
            return result;
        } // public static InternalInstallResult install_to_mainos(InstallEntry[] install_entries)

        public static InternalInstallResult install_to_dellsupport(InstallEntry[] install_entries, bool isDelActed = false)
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "INST-DELLSUPPORT: ";
            // Entries are matched to the backend's support partition name with an ordinal
            // case-insensitive comparison, unlike the MainOS check, which uses current-culture
            // rules.
            int installCount = install_entries.Count(e => e.partition.Equals(Backend.TorritixSupportPart, StringComparison.OrdinalIgnoreCase));

            MBLog.Logger.Info(_log_pref + "begin, count:" + installCount);
            
            if (installCount == 0)
            {
                // With nothing to install here, a delete that was acted on still triggers a forced
                // rescan before returning SUCCESS.
                if (isDelActed) force_scan_dellsupport();
                return result;
            }

            result = try_mount_dellsupport();
            if (result != InternalInstallResult.SUCCESS)
            {
                // A mount failure is reported as FAIL_SOS_PARTITION_MOUNT with a fail reason, and
                // an unmount is still attempted.
                _gentor.add_returncode(InstallResultCode.FAIL_SOS_PARTITION_MOUNT);
                _gentor.add_fail_reason(_log_pref + result.ToString());
                try_umount_dellsupport();
                return result;
            } 

            try
            {
                // copy manifest to TorritixSupport push folder
                foreach (InstallEntry ie in install_entries)
                {
                    if (ie.partition.Equals(Backend.TorritixSupportPart, StringComparison.OrdinalIgnoreCase))
                    {
                        string dest = ie.dest;

                        // The leading separator is stripped because Path.Combine returns the
                        // second argument alone when it is rooted: Path.Combine("S:\", "\apps\x")
                        // gives "\apps\x", not "S:\apps\x".
                        if (ie.dest.StartsWith(Path.DirectorySeparatorChar.ToString()))
                            dest = ie.dest.Substring(1);
                        dest = Path.Combine(_mp_dellsupport, dest);

                        // The mounted check is skipped when the access path is a drive letter.
                        // Otherwise an unmounted folder aborts every remaining copy.
                        if (!PartitionHelper.isDriveletter(_mp_dellsupport) && !PartitionHelper.isMounted(_mp_dellsupport))
                            throw new Exception("Partition not mounted");

                        Utils.copy_entry(ie.src, dest);
                    }
                }
                // Runs after all copies, so the version is read from the newly copied MainUI.exe.
                // Its failures are logged inside it and never change result.
                _registerSOSVersion(Path.Combine(_mp_dellsupport, @"apps\bin", "MainUI.exe"));

                // A manifest failure here replaces SUCCESS with GENERATE_LOCAL_MANIFEST_FAIL,
                // which start still accepts.
                result = try_dump_dellsupport();
            }
            catch (Exception ex)
            {
                result = InternalInstallResult.INSTALL_DELLSUPPORT_FAIL;
                _gentor.add_returncode(InstallResultCode.FAIL_UNKNOWN);
                MBLog.Logger.Error("{0} {1}\r\n{2}", _log_pref, ex.Message, ex.StackTrace);
            }

            // Unmount runs on both the success path and the exception path.
            try_umount_dellsupport();
            MBLog.Logger.Info(_log_pref + "end");
            return result;
        } // public static InternalInstallResult install_to_dellsupport(InstallEntry[] install_entries)

        public static InternalInstallResult install_to_esp(InstallEntry[] install_entries, bool isDelActed)
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "INST-ESP: ";
            int installCount = install_entries.Count(e => e.partition.Equals("ESP", StringComparison.OrdinalIgnoreCase));

            MBLog.Logger.Info(_log_pref + "begin, count:" + installCount);

            if (installCount == 0)
            {
                if (isDelActed) force_scan_esp();
                return result;
            }

            result = try_mount_esp();
            if (result != InternalInstallResult.SUCCESS)
            {
                // An ESP mount failure records FAIL_UNKNOWN rather than the partition-mount code
                // used by the support-partition stage.
                _gentor.add_returncode(InstallResultCode.FAIL_UNKNOWN);
                _gentor.add_fail_reason(_log_pref + result.ToString());
                try_umount_esp();
                return result;
            }

            try
            {
                foreach (InstallEntry ie in install_entries)
                {
                    if (ie.partition.Equals("ESP", StringComparison.OrdinalIgnoreCase))
                    {
                        string dest = ie.dest;

                        if (ie.dest.StartsWith(Path.DirectorySeparatorChar.ToString()))
                            dest = ie.dest.Substring(1);
                        dest = Path.Combine(_mp_esp, dest);

                        // Unlike the support-partition stage, there is no drive-letter exception
                        // here: the ESP must report as mounted before each copy.
                        if (!PartitionHelper.isMounted(_mp_esp))
                            throw new Exception(_log_pref + "Partition not mounted");

                        Utils.copy_entry(ie.src, dest);
                    }
                }
                result = try_dump_esp();
            }
            catch (Exception ex)
            {
                result = InternalInstallResult.INSTALL_ESP_FAIL;
                _gentor.add_returncode(InstallResultCode.FAIL_UNKNOWN);
                // Exceptions are logged at info level here; result becomes INSTALL_ESP_FAIL, which
                // makes start return false.
                MBLog.Logger.Info("{0} {1}\r\n{2}", _log_pref, ex.Message, ex.StackTrace);
            }

            try_umount_esp();
            MBLog.Logger.Info(_log_pref + "end");
            return result;
        } // public static InternalInstallResult install_to_esp(InstallEntry[] install_entries)

        public static InternalInstallResult try_cust_boot_config()
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            string _log_pref = _global_log_pref + "BOOT-CONFIG: ";

            try
            {
                // Uses the two static finders as they stand after earlier find calls. An exception
                // becomes a warning and the result INSTALL_ESP_FAIL.
                PartitionHelper.customize_boot_config(_ds_finder, _esp_finder);
            }
            catch (Exception ex)
            {
                _gentor.add_warning_message("Exception on customizing boot configuration");
                MBLog.Logger.Error("{0} {1}\r\n{2}", _log_pref, ex.Message, ex.StackTrace);
                result = InternalInstallResult.INSTALL_ESP_FAIL;
            }

            return result;
        } // try_cust_boot_config

        public static bool start(InstallEntry[] install_entries, string install_result_path, bool isDelDsp = false, bool isDelESP = false)
        {
            bool result = false;

            // The StreamWriter holds a lock file in the temp folder open for the whole run.
            // Because it is opened for writing with read-only sharing, a second process opening
            // the same file fails with an IOException before any install step runs.
            using (StreamWriter sw = new StreamWriter(Path.Combine(Path.GetTempPath(), "SOSInstaller.lock")))
            {
                InternalInstallResult ir = InternalInstallResult.SUCCESS;

                // Program info and defaults are set first; later stages overwrite the return code
                // only when they fail.
                _gentor.add_program_info(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name,
                            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                            "Torritix Inc.");

                _gentor.add_need_restart(false);
                _gentor.add_returncode(InstallResultCode.SUCCESS);

                // minimal check
                if (!needStartInstall(install_entries))
                {
                    // When the precheck fails, only the requested forced rescans run. The enable
                    // flag is then cleared, and SUCCESS is written over any failure code before
                    // the dump; the method returns false.
                    if (isDelDsp)
                    {
                        lock (_mutex)
                        {
                            force_scan_dellsupport();
                        }
                    }
                    if (isDelESP)
                    {
                        lock (_mutex)
                        {
                            force_scan_esp();
                        }
                    }
                    set_enablesos_flag(false);
                    _gentor.add_returncode(InstallResultCode.SUCCESS);
                    _gentor.dump(install_result_path);
                    return result;
                }

                lock (_mutex)
                {
                    // Stages run in a fixed order: support partition, MainOS, ESP. A later stage
                    // runs only if the previous one returned SUCCESS or
                    // GENERATE_LOCAL_MANIFEST_FAIL. For example, a manifest failure on the support
                    // partition followed by SUCCESS from MainOS leaves ir at SUCCESS before the
                    // ESP stage.
                    ir = install_to_dellsupport(install_entries, isDelDsp);
                }
                if (ir == InternalInstallResult.SUCCESS || ir == InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL)
                {
                    lock (_mutex)
                    {
                        ir = install_to_mainos(install_entries);
                    }
                }
                if (ir == InternalInstallResult.SUCCESS || ir == InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL)
                {
                    lock (_mutex)
                    {
                        ir = install_to_esp(install_entries, isDelESP);
                    }
                }

                // enable SOS enabler to enable SOS
                if (ir == InternalInstallResult.SUCCESS)
                {
                    // The flag is set only when the final ir is SUCCESS. A manifest failure in the
                    // ESP stage therefore leaves it unset while start still returns true.
                    set_enablesos_flag(true);
                }

                if (ir == InternalInstallResult.SUCCESS || ir == InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL)
                    result = true;

                // The result file is written on both the success path and the failure path of the
                // staged install.
                _gentor.dump(install_result_path);
            }
            return result;
        } // start

        public static bool IsEspFileExist(string fullName)
        {
            bool result = false;
            if(fullName == null) return false;
            if(try_mount_esp() == InternalInstallResult.SUCCESS)
            {
                // TrimStart removes leading backslashes so that Path.Combine keeps the mount
                // point. The ESP is unmounted afterwards even if the mount failed.
                string fullPath = Path.Combine(_mp_esp, fullName.TrimStart('\\'));
                if (File.Exists(fullPath))
                    result = true;
                MBLog.Logger.Info("ESP: " + fullPath + " existed:" + result);
            }
            try_umount_esp();
            return result;
        }

        /// <summary>
        /// Deletes files under target that are not in backendLists, recursing into subdirectories
        /// first, then removes target if it ends up empty. target must lie under preDir. An empty
        /// keep list deletes target non-recursively, which throws if the directory still has
        /// contents.
        /// </summary>
        private static bool UninstallMirrorDir(string preDir, string target, List<BackendFileInfo> backendLists)
        {
            bool result = true;
            if (!Directory.Exists(target))
                return true;

            if (!target.StartsWith(preDir, StringComparison.CurrentCultureIgnoreCase))
                return false;

            if (backendLists == null || backendLists.Count == 0)
            {
                Directory.Delete(target);
                return true;
            }

            bool wildcard = false;
            // The first entry decides the comparison form: if its normalised target path starts
            // with a separator, every file path is compared with a leading separator, otherwise
            // without one.
            if (Utils.UnifyFileFullName(backendLists[0].FileInfo.TargetPath)[0] == Path.DirectorySeparatorChar)
            {
                wildcard = true;
            }
            // Sub directory
            DirectoryInfo target_dir = new DirectoryInfo(target);
            DirectoryInfo[] dirs = target_dir.GetDirectories();
            if (dirs != null && dirs.Length > 0)
            {
                foreach (DirectoryInfo dir in dirs)
                {
                    result = UninstallMirrorDir(preDir, dir.FullName, backendLists);
                }
            }

            // Delete the file
            FileInfo[] files = target_dir.GetFiles();
            if (files != null && files.Length > 0)
            {
                foreach (FileInfo file in files)
                {
                    string filepath = file.FullName;

                    // The relative path comes from removing the preDir text: with preDir "S:\" and
                    // file "S:\apps\a.txt" this gives "apps\a.txt", which the form chosen above
                    // turns into "\apps\a.txt" when wildcard is set.
                    filepath = filepath.Replace(preDir, string.Empty);

                    if (!wildcard)
                        filepath = filepath.TrimStart(Path.DirectorySeparatorChar);
                    else if (filepath[0] != Path.DirectorySeparatorChar)
                    {
                        filepath = Path.DirectorySeparatorChar + filepath;
                    }
                    // A file is kept only if some keep-list target path matches it
                    // case-insensitively; any file with no match is deleted.
                    if (!backendLists.Exists(e => Utils.UnifyFileFullName(e.FileInfo.TargetPath).Equals(filepath, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        file.Delete();
                        Utils.Log.Debug("delte file: " + filepath);
                    }
                }

            }

            // Re-read after the deletions and recursion, so a directory emptied above is removed
            // here.
            dirs = target_dir.GetDirectories();
            if (dirs == null || dirs.Length == 0)
            {
                files = target_dir.GetFiles();
                if (files == null || files.Length == 0)
                {
                    target_dir.Delete();
                }
            }

            return result;
        }

        public static bool UninstallSimpleNode(string preDir, DeleteNodeInfo node, List<BackendFileInfo> backendFiles)
        {
            bool result = true;
            if (node == null)
                return result;
            // This first path is only for the log line; the path actually deleted is rebuilt from
            // preDir just below.
            string deletePath = Path.Combine(_mp_dellsupport, node.TargetPath);
            Utils.Log.Info("Try to delete file or directory on TorritixSupport, path: " + deletePath);

            try
            {
                deletePath = Path.Combine(preDir, Utils.UnifyFileFullName(node.TargetPath));
                if (File.Exists(deletePath))
                {
                    File.Delete(deletePath);
                }
                else if (Directory.Exists(deletePath))
                {
                    // Mirror nodes that have a keep list are pruned file by file. Mirror nodes
                    // without one, and non-mirror directories, have the whole tree deleted.
                    if (node.IsMirror)
                    {
                        // For mirror directory node
                        if (backendFiles == null || backendFiles.Count == 0)
                        {
                            Directory.Delete(deletePath, true);
                        }
                        else
                        {
                            Utils.Log.Debug("Remove Mirror Dir, preDir: " + preDir + " target:" + node.TargetPath);
                            // compare with target folder's file, delete the file which was not present in current SNI
                            UninstallMirrorDir(preDir, deletePath, backendFiles);
                        }
                    }
                    else
                    {
                        Directory.Delete(deletePath, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into a false return rather than thrown.
                Utils.Log.Error("Delete node failed: " + ex);
                result = false;
            }

            return result;
        }

        public static InternalInstallResult uninstall(List<DeleteNodeInfo> delNodes,
                                    Dictionary<PartitionType, List<BackendFileInfo>> partitionFiles,
                                    out bool isDeleted)
        {
            InternalInstallResult result = InternalInstallResult.SUCCESS;
            isDeleted = false;
            // No nodes means nothing is mounted, and isDeleted stays false.
            if (delNodes == null || delNodes.Count == 0) return result;

            result = try_mount_dellsupport();
            if (result != InternalInstallResult.SUCCESS)
            {
                // A mount failure is reported with the support-partition install code rather than
                // MOUNT_FAIL.
                result = InternalInstallResult.INSTALL_DELLSUPPORT_FAIL;
                return result;
            }

            try
            {
                List<BackendFileInfo> files = null;
                // The keep list for mirror pruning comes only from the support partition's entry;
                // lists for other partitions are ignored.
                if (partitionFiles != null && partitionFiles.ContainsKey(PartitionType.TorritixSupport))
                {
                    files = partitionFiles[PartitionType.TorritixSupport];
                }
                foreach (DeleteNodeInfo node in delNodes)
                {
                    // Only support-partition nodes that are not registry keys and have no
                    // container are handled here. isDeleted becomes true as soon as one qualifies,
                    // even if its deletion then fails.
                    if (node.Partition == PartitionType.TorritixSupport && !node.IsRegisterKey && String.IsNullOrEmpty(node.Container))
                    {
                        isDeleted = true;
                        string deletePath = Path.Combine(_mp_dellsupport, node.TargetPath);
                        Utils.Log.Info("Try to delete file or directory on TorritixSupport, path: " + deletePath);

                        UninstallSimpleNode(_mp_dellsupport, node, files);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; result stays SUCCESS, and the finally block unmounts
                // in every case.
                Utils.Log.Error("Delete node failed: " + ex);

            }
            finally
            {
                try_umount_dellsupport();
            }
            return result;
        }

        private static void _registerSOSVersion(string mainUIPath)
        {
            
            FileInfo mainUIFileInfo = null;
            try
            {
                mainUIFileInfo = new FileInfo(mainUIPath);
            }
            catch (Exception ex)
            {
                Utils.Log.Error("Exception occurs when retrieving MainUI.exe file infor: " + ex);
            }

            // The FileInfo constructor can throw on a malformed path. A null or missing file ends
            // registration with an error log and nothing is written.
            if (mainUIFileInfo == null || 
                mainUIFileInfo.Exists == false)
            {                
                Utils.Log.Error("MainUI.exe doesnot exist, path: " + mainUIPath);
                return;
            }

            // The ProductVersion of the copied executable is the value that gets registered.
            string productVersion = FileVersionInfo.GetVersionInfo(mainUIPath).ProductVersion;

            Microsoft.Win32.RegistryKey hklm = null;
            Microsoft.Win32.RegistryKey regKey = null;
            try
            {
                // Opens HKLM in the 32-bit view explicitly, so the value lands in the same place
                // whatever the process bitness; the key is created when it is missing.
                hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                if (hklm != null)
                {
                    regKey = hklm.OpenSubKey(DorviNor.RegistryContents.SOS_HKLM_Regsitry_Entry, /* writable = */ true);
                    if (regKey == null)
                        regKey = hklm.CreateSubKey(DorviNor.RegistryContents.SOS_HKLM_Regsitry_Entry);
                    regKey.SetValue(DorviNor.RegistryContents.SOSVersion, productVersion);
                }
            }
            catch (Exception ex)
            {
                // Registration failures are logged at info level and never reach the install
                // result.
                Utils.Log.Info("Fail to register SOS verion: " + ex);
            }
            finally
            {
                // Both keys are closed in finally, whether or not SetValue succeeded.
                if (regKey != null)
                    regKey.Close();
                if (hklm != null)
                    hklm.Close();
            }
        }
    } // class sosinstaller
} // namespace PrisaRix
