/*
 * A Windows Forms dialog that lets an administrator pick a .zip destination, gathers diagnostic
 * data from the machine into a timestamped work folder and hands back a single archive. The
 * capture button starts a worker thread. Its SaveAllLogsIntoZipArchive calls each Collect/Export
 * step in a fixed order and reports through updateProgress, then zips the work folder, copies the
 * zip to the chosen file and deletes the working tree. Several steps mount a partition under the
 * shared mount root, copy files out, unmount and remove the mount root, so they rely on running
 * one at a time. The rest of the class handles localized text, fonts, window dragging and keyboard
 * shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Threading;
using System.IO.Compression;
using System.Windows.Forms;
using LogCollectionTool.Resx;
using System.Reflection;
using System.Diagnostics;
using System.Security;
using utilities;
using System.Drawing;
using System.Collections;
using System.Resources;

namespace LogCollectionTool
{
	public class LogExportForm : Form
    {
        /// <summary>
        /// File name that CollectSDR copies from the root of the system drive into the work folder
        /// under the same name.
        /// </summary>
        private const string srv_file = "torritix.sdr";

        /// <summary>
        /// Drag state shared by the title-label mouse handlers: mov is true while a button is held
        /// on a label, and xpos/ypos hold the last screen position of the cursor.
        /// </summary>
        bool mov;
        int xpos;
        int ypos;

        /// <summary>
        /// Root of all scratch output. SaveAllLogsIntoZipArchive deletes it before collecting and
        /// again after the archive has been copied out, so nothing placed here survives a completed
        /// run.
        /// </summary>
        private static string work_dir_base =
            Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Torritix", "SARemediation", "LogCollect");

        /// <summary>
        /// Source of the data and logs subfolders copied by CollectCloudSOSLog.
        /// </summary>
        private static string CloudSOSBaseDir =
             Path.Combine(
             Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                 "Torritix", "SARemediation", "cloudsos");

        /// <summary>
        /// Whole folder copied into MainosLog by CollectMainOsLog.
        /// </summary>
        private static readonly string main_os_sos_log_dir =
              Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  "Torritix", "SARemediation", "log");

        /// <summary>
        /// Folder holding the Windows-side settings XML read by CollectSysSettingFiles.
        /// </summary>
        private static readonly string settings_dir_base =
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Torritix", "SARemediation", "settings");

        /// <summary>
        /// Whole folder copied into UpdateLog by CollectPrisaRixLog.
        /// </summary>
        private static readonly string main_os_du_log_dir =
              Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  "Torritix", "Update", "logs");

        /// <summary>
        /// %ProgramW6432% names the 64-bit Program Files folder, so the agent and plugin buildinfo
        /// files are found there even when this process runs as 32-bit.
        /// </summary>
        private static readonly string mainos_buildinfo_dir =
                Path.Combine(
                    Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
                    "Torritix", "SARemediation");

        /// <summary>
        /// The zip is built in work_dir_base rather than inside dest_work_path, so
        /// ZipFile.CreateFromDirectory never tries to put the archive into itself.
        /// </summary>
        private static readonly string dest_zip_path =
                Path.Combine(work_dir_base, @"logs.zip");

        /// <summary>
        /// Static fields are initialized once per process in textual order, so every path below
        /// that is built from work_dir_base, dir_timestamp or dest_work_path must stay declared
        /// after them.
        /// </summary>
        static readonly string SystemDirectory = Utils.GetSystemDrive();
        static readonly string winre_mount = Path.Combine(SystemDirectory, "tmp");
        /// <summary>
        /// Computed once when the type is first used, so every capture started in the same process
        /// shares the same work, mount and mount_wre subfolder names.
        /// </summary>
        static readonly string dir_timestamp = DateTime.Now.ToString("yyyyMMddHHmmss.ffff");
        /// <summary>
        /// Per-run folder that every collector writes beneath. Its contents become the root of the
        /// archive.
        /// </summary>
        static readonly string dest_work_path = Path.Combine(work_dir_base, @"work\" + dir_timestamp);
        /// <summary>
        /// Mount root. Collectors create it, mount partitions in folders beneath it, then remove it
        /// through FileSysUtils.TryToDeleteDirectory.
        /// </summary>
        static readonly string mnt_root = Path.Combine(work_dir_base, @"mount\" + dir_timestamp);
        /// <summary>
        /// Separate root used only by CollectWinreversion for the recovery partition mount, so it
        /// does not share mnt_root with the other mount steps.
        /// </summary>
        static readonly string mnt_root_winre = Path.Combine(work_dir_base, @"mount_wre\" + dir_timestamp);

        /// <summary>
        /// Instance field built from the static work path. CollectNVRAMData creates its Mailbox
        /// parent folder on demand.
        /// </summary>
        private readonly string dest_raw_mailbox_path = Path.Combine(dest_work_path, @"Mailbox\mailboxdata.txt");

        /// <summary>
        /// Top-level folders inside the archive. Each one is filled by a single collector through
        /// CopyDirectory or File.Copy.
        /// </summary>
        static readonly string exp_dir_sos = Path.Combine(dest_work_path, "MainosLog");
        static readonly string exp_dir_du = Path.Combine(dest_work_path, "UpdateLog");
        static readonly string exp_dir_dsp = Path.Combine(dest_work_path, "TorritixSupportLog");
        static readonly string CloudSOSLogExp = Path.Combine(dest_work_path, "cloudsoslog");
        static readonly string exp_dir_manifest = Path.Combine(dest_work_path, "manifest");
        static readonly string exp_dir_backendmanifest = Path.Combine(dest_work_path, "BackendManifest");
        static readonly string exp_dir_syssetting = Path.Combine(dest_work_path, "sys_setting");

        static readonly string src_srv_path = Path.Combine(Utils.GetSystemDrive(), srv_file);
        static readonly string dest_srv_path = Path.Combine(dest_work_path, srv_file);

        /// <summary>
        /// Mount points under mnt_root. dsp_mnt_base is shared by every step that reads the support
        /// partition, so two such steps must not overlap.
        /// </summary>
        static readonly string wre_mnt_base = Path.Combine(mnt_root, "winre");
        static readonly string dsp_mnt_base = Path.Combine(mnt_root, "dellsupport");

        /// <summary>
        /// CollectBCDFiles creates only the parent of this path and leaves the mount point itself
        /// to PartitionHelper.mount_esp.
        /// </summary>
        static readonly string bcd_mnt_base = Path.Combine(mnt_root, "BCD");

        static readonly string image_mnt_base = Path.Combine(mnt_root, "Image");

        static readonly string oem_version = "Versions.ini";
        /// <summary>
        /// Relative paths, joined with the system drive root by the OEMLogDirectory,
        /// ManifestDirectory and BackendManifestDirectory properties.
        /// </summary>
        static readonly string oem_log_dir = @"Recovery\OEM\Logs";
        static readonly string manifest_dir = @"ProgramData\Torritix\SARemediation\plugin\manifests";
        static readonly string backend_manifest_dir = @"ProgramData\Torritix\update\downloads\SARemediation\DownloadFiles\BackendManifests";

        /// <summary>
        /// The agent, plugin and partition copies all share this source name. They are renamed to
        /// the three names below so they do not overwrite each other in the work folder.
        /// </summary>
        private readonly string buildFile = "buildinfo.txt";
        private readonly string sos_buildFile = "buildinfoSOS.txt";
        private readonly string mos_agent_buildFile = "buildinfoMOS_agent.txt";
        private readonly string mos_plugin_buildFile = "buildinfoMOS_plugin.txt";
        private readonly string biosFile = "BIOSRelat.log";
        private readonly string mailboxFile = "mailboxsave.dat";
        private readonly string diskinfoFile = "diskstatus.log";

        private readonly string winrewimversionFile = "Winrewimversion.log";

        private readonly string soswimversionFile = "soswimversion.log";

        /// <summary>
        /// Culture names for which the constructor switches the two large controls to the font
        /// named by font_JhengHei.
        /// </summary>
        public static readonly string zhTW = "zh-TW";
        public static readonly string zhHK = "zh-HK";
        public static readonly string zhMO = "zh-MO";
        public static readonly string font_JhengHei = "Microsoft JhengHei";

        /// <summary>
        /// Hides the control box and title text, then picks fonts. Traditional Chinese cultures get
        /// font_JhengHei on CollectionName and CaptureBtn, all other cultures get
        /// Program.RobotoFontFamily, and the smaller labels always use the latter. Only the capture
        /// button starts out visible.
        /// </summary>
        public LogExportForm()
		{
			InitializeComponent();
			this.ControlBox = false;
			this.Text = string.Empty;
            // This is the thread's UI culture at construction. LogExportForm_Load later replaces
            // it with Resx.Resource.Culture, and only the texts are reloaded then, not these
            // fonts.
            string languageCode = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            if (languageCode.Equals(zhTW) || languageCode.Equals(zhHK) || languageCode.Equals(zhMO))
            {
                CollectionName.Font = new Font(font_JhengHei, 16);
                CaptureBtn.Font = new Font(font_JhengHei, 16);
            }
            else
            {
                CollectionName.Font = new Font(Program.RobotoFontFamily, 16);
                CaptureBtn.Font = new Font(Program.RobotoFontFamily, 16);
            }
            FunctionTips.Font = new Font(Program.RobotoFontFamily, 12);
            ProgressBarTips.Font = new Font(Program.RobotoFontFamily, 10);
            CollectTitle.Font = new Font(Program.RobotoFontFamily, 20);
            logProgressBar.Hide();
            ProgressBarTips.Hide();
			CaptureBtn.Show();

        }

        /// <summary>
        /// Each of these properties rebuilds its path on every read through
        /// MakeDirectoryPathUnderSysDrive, so it follows whatever Utils.GetSystemDrive returns at
        /// that moment.
        /// </summary>
        private string OEMLogDirectory
        {
            get
            {
                return MakeDirectoryPathUnderSysDrive(oem_log_dir);
            }
        }

        private string ManifestDirectory
        {
            get
            {
                return MakeDirectoryPathUnderSysDrive(manifest_dir);
            }
        }

        private string BackendManifestDirectory
        {
            get
            {
                return MakeDirectoryPathUnderSysDrive(backend_manifest_dir);
            }
        }

        /// <summary>
        /// Simple wrapper for Path.Combine() to combine source directory path with root of system drive.
        /// </summary>
        private string MakeDirectoryPathUnderSysDrive(string argSubPath)
        {
            return Utils.UnifyFileFullName(Path.Combine(Utils.GetSystemDrive(), argSubPath));
        }

        /// <summary>
        /// Opens the DisableSos dialog modally, centered on this form; it is reached through Ctrl+K
        /// in LogExportForm_KeyDown. Any exception, including one from creating the form, is logged
        /// rather than rethrown.
        /// </summary>
        private void DisableSosComponets()
        {
            try
            {
                DisableSos disableSosForm = new DisableSos();
                disableSosForm.StartPosition = FormStartPosition.CenterParent;
                disableSosForm.ShowDialog();
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error("disable sos componet window error:" + e);
            }
        }

        /// <summary>
        /// CaptureBtn click handler with two roles: before a run it starts a capture, and once
        /// isFinish is set it closes the form. Non-administrators only get a message box.
        /// Cancelling the save dialog leaves the form unchanged.
        /// </summary>
        private void FileSelecter_Click(object sender, EventArgs e)
        {

            if (Utils.IsAdministrator())
            {
                if (isFinish == false)
                {
                    // A SaveFileDialog filter is "label|pattern", so the localized text becomes
                    // the shown description and *.zip the file pattern.
                    saveFileDialog.Filter = GetApplicationResource("CAPTURE_PACKAGE") + " | *.zip";
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        saveFileName = saveFileDialog.FileName;
                        // Collection runs on its own thread so the UI thread stays free to execute
                        // the Invoke calls made by updateProgress. The progress controls are shown
                        // after the thread has already started.
                        _logThread = new Thread(new ThreadStart(this.LogThreadCallBack));
                        _logThread.Start();
                        ProgressBarTips.Show();
                        isInProgress = true;
                        logProgressBar.Show();
                        CaptureBtn.Hide();
                    }
                }
                else
                {
                    Close();
                }
            }
            else
            {
                MessageBox.Show(GetApplicationResource(_AdmResKey));
            }
        }

        /// <summary>
        /// Body of the worker thread. Any exception from SaveAllLogsIntoZipArchive is logged, and
        /// the UI still switches to the finished state. Relabelling CaptureBtn with COLLECT_FINISH
        /// pairs with isFinish, so the next click closes the form. The controls are changed
        /// directly from this thread, which works because LogExportForm_Load turns off
        /// CheckForIllegalCrossThreadCalls.
        /// </summary>
        public void LogThreadCallBack()
        {
            // The close button stays hidden for the whole run and is never shown again by this
            // method.
            CloseFormBut.Hide();
            try
            {
                SaveAllLogsIntoZipArchive();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetBaseException().Message);
                utilities.Utils.Log.Error("SaveAllLogsIntoZipArchive failed with exception:" + ex);
            }
            
            logProgressBar.Hide();
            CaptureBtn.Text = GetApplicationResource("COLLECT_FINISH");
            CaptureBtn.Show();
            ProgressBarTips.Hide();
            Thread.Sleep(1000);
            isFinish = true;
            isInProgress = false;
            _logThread.Abort();
        }

        /// <summary>
        /// Writes one "Key:value" line each for the current time, BIOS version, platform name and
        /// platform ID into BIOSRelat.log. Because it is among the first writers, it creates the
        /// work folder itself. It returns false and logs the base exception message on any failure.
        /// </summary>
        private bool CollectBiosLog()
        {
            try
            {
                if (!Directory.Exists(dest_work_path))
                {
                    Directory.CreateDirectory(dest_work_path);
                }

                FileStream fs = new FileStream(Path.Combine(dest_work_path, biosFile), FileMode.OpenOrCreate);
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine("CurrentTime:" + DateTime.Now.ToString("yyyyMMddHHmmss.ffff"));
                sw.WriteLine("BiosVersion:" + Excal.SystemInfo.GetBiosVersion());
                sw.WriteLine("PlatformName:" + Excal.SystemInfo.GetPlatformName());
                sw.WriteLine("PlatformID:" + Excal.SystemInfo.GetPlatformID());

                sw.Flush();
                sw.Close();
                return true;
            }
            catch (Exception e)
            {
                string str = e.GetBaseException().Message;
                Utils.Log.Error("Failed to get BIOS log, please refer to log for reason!" + str);
                return false;
            }

        }

        /// <summary>
        /// Mounts the support partition at dsp_mnt_base and copies apps\bin\buildinfo.txt into the
        /// work folder as buildinfoSOS.txt. It returns false without mounting when
        /// UpdateChecker.isSupported is false. A missing folder or file still counts as success.
        /// </summary>
        private bool CollectBuildinfoLog()
        {
            string work_path = " ";
            bool is_successful = true;
            if (UpdateChecker.isSupported() == false)
            {
                return false;
            }

            try
            {
                if (!System.IO.Directory.Exists(mnt_root))
                {
                    System.IO.Directory.CreateDirectory(mnt_root);
                }
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                work_path = Path.Combine(dsp_mnt_base, "apps\\bin");
                if (Directory.Exists(work_path))
                {
                    string srcfile = Path.Combine(work_path, buildFile);
                    string dstfile = Path.Combine(dest_work_path, sos_buildFile);

                    if (File.Exists(srcfile))
                    {
                        File.Copy(srcfile, dstfile, true);
                    }
                }
                PartitionHelper.umount_dellsupport(dsp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
                is_successful = true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("CollectBuildinfo failed with exception:" + ex);
                is_successful = false;
            }

            return is_successful;
        }

        /// <summary>
        /// Copies the agent and plugin buildinfo.txt from the program folder under the two distinct
        /// names. On an unsupported platform the result is false, yet both copies are still
        /// attempted. Missing sources are skipped without logging.
        /// </summary>
        private bool Collect_MainOSBuildinfoLog()
        {
            string srcbuildFilepath = Path.Combine(mainos_buildinfo_dir, "agent", buildFile);
            string dstbuildFilepath = Path.Combine(dest_work_path, mos_agent_buildFile);

            string srcpluginbuildFilepath = Path.Combine(mainos_buildinfo_dir, "plugin", buildFile);
            string dstpluginbuildFilepath = Path.Combine(dest_work_path, mos_plugin_buildFile);

            bool is_successful = true;

            if (UpdateChecker.isSupported() == false)
            {
                is_successful = false;
            }

            try
            {
                if (File.Exists(srcbuildFilepath))
                {
                    File.Copy(srcbuildFilepath, dstbuildFilepath, true);
                }

                if (File.Exists(srcpluginbuildFilepath))
                {
                    File.Copy(srcpluginbuildFilepath, dstpluginbuildFilepath, true);
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("CollectBuildinfo failed with exception:" + ex);
                is_successful = false;
            }
            return is_successful;
        }

        /// <summary>
        /// Has Utils.DiskInfo.CollectDiskInfo write the disk status report to diskstatus.log. The
        /// bare catch logs only a fixed message, so exception details are not recorded.
        /// </summary>
        public bool CollectDiskInfoLog()
        {
            try
            {
                utilities.Utils.Log.Debug("diskstatus log begin ");
                string destfilepath = Path.Combine(dest_work_path, diskinfoFile);
                utilities.Utils.Log.Debug("diskstatus log finish");
                utilities.DiskInfo.CollectDiskInfo(destfilepath);
                return true;
            }
            catch
            {
                utilities.Utils.Log.Error("CollectDiskinfo failed with exception");
                return false;
            }
        }

		/// <summary>
		/// Exports the mailbox contents in Json form to mailboxsave.dat through the MainMailBox
		/// instance, which the using block disposes once the export returns. Any failure is logged
		/// by its base message and gives false.
		/// </summary>
		public bool CollectMailboxLog()
        {
            try
            {
                string dstfilepath = Path.Combine(dest_work_path, mailboxFile);
                using (Mailbox.MainMailBox obj = Mailbox.MainMailBox.GetInstance())
                {
                    obj.Export2LocalFile(dstfilepath, Mailbox.MailboxType.Json, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Same mount, copy, unmount and cleanup sequence as CollectBuildinfoLog, copying
        /// data\MainOSProfile.data from the support partition as osprofile.dat. It is static
        /// because it touches only static paths.
        /// </summary>
        public static bool CollectOsProfileLog()
        {
            string workpath = "";
            bool is_successful = true;

            if (UpdateChecker.isSupported() == false)
            {
                return false;
            }

            try
            {
                if (!System.IO.Directory.Exists(mnt_root))
                {
                    System.IO.Directory.CreateDirectory(mnt_root);
                }
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                workpath = Path.Combine(dsp_mnt_base, "data");
                if (Directory.Exists(workpath))
                {
                    string srcfile = Path.Combine(workpath, "MainOSProfile.data");
                    string dstfile = Path.Combine(dest_work_path, "osprofile.dat");

                    if (File.Exists(srcfile))
                    {
                        File.Copy(srcfile, dstfile, true);
                    }
                }

                PartitionHelper.umount_dellsupport(dsp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);

                is_successful = true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(ex.GetBaseException().Message);
                is_successful = false;
            }

            return is_successful;
        }

        /// <summary>
        /// Mounts the recovery partition at mnt_root_winre\win_re and writes the version details of
        /// recovery\windowsre\winre.wim into Winrewimversion.log through WimVersionUtils. There is
        /// no platform check. It always returns true, and failures are logged only at Info level.
        /// </summary>
        private bool CollectWinreversion()
        {
            try
            {
                if (!Directory.Exists(dest_work_path))
                {
                    Directory.CreateDirectory(dest_work_path);
                }

                string dstfile = Path.Combine(dest_work_path, winrewimversionFile);
                string winremountpath = Path.Combine(mnt_root_winre, "win_re");
                System.IO.Directory.CreateDirectory(mnt_root_winre);
                PartitionHelper.mount_wre(winremountpath);
                string winrepath = Path.Combine(winremountpath, "recovery\\windowsre" + "\\winre.wim");
                WimVersionUtils wimUtils=new WimVersionUtils();
                wimUtils.Collectwimversion(dstfile, winrepath);
                PartitionHelper.umount_wre(winremountpath);
            }
            catch (Exception)
            {
                Utils.Log.Info("collecwinre() failed");
            }
            return true;
        }

        /// <summary>
        /// Reads the version of sources\sos.wim on the support partition into soswimversion.log.
        /// The finally block runs on every exit from the try, including the early unsupported
        /// return, so mnt_root removal is always attempted.
        /// </summary>
        private bool Collectsoswimversion()
        {
            try
            {
                if (UpdateChecker.isSupported() == false)
                {
                    return false;
                }

                string dstfile = Path.Combine(dest_work_path, soswimversionFile);
                if (!Directory.Exists(mnt_root))
                {
                    Directory.CreateDirectory(mnt_root);
                }
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                string soswimPath = Path.Combine(dsp_mnt_base, "sources", "sos.wim");
                WimVersionUtils wimUtils = new WimVersionUtils();
                wimUtils.Collectwimversion(dstfile, soswimPath);

                PartitionHelper.umount_dellsupport(dsp_mnt_base);

                return true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("collect the SOS Version failed:" + ex.Message);
                return false;
            }
            finally
            {
                FileSysUtils.TryToDeleteDirectory(mnt_root);
            }
        }

        /// <summary>
        /// Copies telemetry\events.xml from the support partition as telemetry.xml. Unmount and
        /// mount-root removal sit in finally, so they run on every exit from the try, including the
        /// unsupported return. The result is false only for an unsupported platform; copy errors
        /// are logged and still give true.
        /// </summary>
        private bool CollectTelemetryFile()
        {
            try
            {
                if (UpdateChecker.isSupported() == false)
                {
                    return false;
                }

                if (!System.IO.Directory.Exists(mnt_root))
                {
                    System.IO.Directory.CreateDirectory(mnt_root);
                }
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                string teleFile = Path.Combine(dsp_mnt_base, "telemetry", "events.xml");
                string dstfile = Path.Combine(dest_work_path, "telemetry.xml");
                if (File.Exists(teleFile))
                {
                    File.Copy(teleFile, dstfile, true);
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("collect the telemetry file failed:" + ex);
            }
            finally
            {
                PartitionHelper.umount_dellsupport(dsp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
            }
            return true;
        }

        /// <summary>
        /// Copies the whole log folder into MainosLog through CopyDirectory. A missing source
        /// folder is not an error and gives true.
        /// </summary>
        private bool CollectMainOsLog()
        {
            try
            {
                if (Directory.Exists(main_os_sos_log_dir))
                {
                    CopyDirectory(main_os_sos_log_dir, exp_dir_sos);
                }
                return true;
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error(e.GetBaseException().Message);
                return false;
            }
        }


        /// <summary>
        /// Reads the raw mailbox bytes from flash through Mailbox.DiagDriverBridge and stores them
        /// in Mailbox\mailboxdata.txt. It returns false when the bridge is not initialized, when
        /// the read gives null or zero bytes, or when writing fails. SaveAllLogsIntoZipArchive
        /// calls it only in non-release builds.
        /// </summary>
        private bool CollectNVRAMData()
        {
            bool is_successful = true;
            is_successful = Mailbox.DiagDriverBridge.Instance.Initialized;
            if (!is_successful)
            {
                utilities.Utils.Log.Error("DiagDriverBridge hadn't been initialized, can't collect NVRAM data!" );
                return is_successful;
            }
            byte[] rawMailbox = Mailbox.DiagDriverBridge.Instance.ReadMailboxFromFlash();
            if (null == rawMailbox || 0 == rawMailbox.Length)
            {
                is_successful = false;
                utilities.Utils.Log.Error("Failed to load data from NVRAM, please refer to log for reason!");
            }
            else
            {
                try
                {
                    DirectoryInfo targetDirectory = Directory.GetParent(dest_raw_mailbox_path);
                    if (!targetDirectory.Exists)
                    {
                        targetDirectory.Create();
                    }
                    // FileMode.Create truncates any earlier file, so the output holds exactly the
                    // bytes of this read.
                    using (BinaryWriter writer = new BinaryWriter(new FileStream(dest_raw_mailbox_path, FileMode.Create)))
                    {
                        writer.Write(rawMailbox);
                    }
                }
                catch (Exception e)
                {
                    is_successful = false;
                    utilities.Utils.Log.Error("Failed to save data to file:" + e);
                }
            }

            return is_successful;
        }

        

        /// <summary>
        /// Mounts the support partition and copies its data and logs folders into exp_dir_dsp under
        /// the same names. On an unsupported platform the error is only logged; mounting and
        /// copying still go ahead, and the try block alone decides the result.
        /// </summary>
        private bool CollectWINRELog()
        {
            List<string> fileList = new List<string>();
            fileList.Add("data");
            fileList.Add("logs");
            string work_path = "";
            bool is_successful;

            if (UpdateChecker.isSupported() == false)
            {
                is_successful = false;
                utilities.Utils.Log.Error("CollectWINRELog not supported platform!");
            }

            try
            {
                // Directory.CreateDirectory does nothing when the folder already exists, so no
                // Exists check is needed here.
                System.IO.Directory.CreateDirectory(mnt_root);
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                foreach (string sourcefileVal in fileList)
                {
                    work_path = Path.Combine(dsp_mnt_base, sourcefileVal);
                    if (Directory.Exists(work_path))
                    {
                        CopyDirectory(work_path, Path.Combine(exp_dir_dsp, sourcefileVal));
                    }
                }

                PartitionHelper.umount_dellsupport(dsp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
                is_successful = true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("CollectWINRELog failed with exception:" + ex);
                is_successful = false;
            }

            return is_successful;
        }

        /// <summary>
        /// Copies CloudSOSBaseDir\data and CloudSOSBaseDir\logs into cloudsoslog, skipping any that
        /// are missing. Both copies share one try, so a failure in the first skips the second and
        /// gives false.
        /// </summary>
        private bool CollectCloudSOSLog()
        {
            List<string> fileList = new List<string>();
            fileList.Add("data");
            fileList.Add("logs");
            string workPath = "";
            bool isSuccessful = true;
            try
            {
                foreach (string sourcefileVal in fileList)
                {
                    workPath = Path.Combine(CloudSOSBaseDir, sourcefileVal);

                    if (Directory.Exists(workPath))
                    {
                        CopyDirectory(workPath, Path.Combine(CloudSOSLogExp, sourcefileVal));
                    }
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("CollectCloudSOSLog failed with exception:" + ex);
                isSuccessful = false;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Copies the whole update log folder into UpdateLog. A missing source gives true.
        /// </summary>
        private bool CollectPrisaRixLog()
        {
            try
            {
                if (Directory.Exists(main_os_du_log_dir))
                {
                    CopyDirectory(main_os_du_log_dir, exp_dir_du);
                }
                return true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("CollectPrisaRixLog failed with exception:" + ex);
                return false;
            }
        }



        /// <summary>
        /// Exports six event log channels to text through CollectSystemLog. The loop sits inside a
        /// single try, so a throw for one channel stops the remaining channels from being exported
        /// and makes the result false.
        /// </summary>
        private bool CollectEventViewerLog()
        {
            try
            {
                List<string> EventLogName = new List<string>();
                EventLogName.Add("Application");
                EventLogName.Add("Security");
                EventLogName.Add("Setup");
                EventLogName.Add("System");
                EventLogName.Add("ForwardedEvents");
                EventLogName.Add("HardwareEvents");
                foreach (string logtmpVar in EventLogName)
                {
                    CollectSystemLog(logtmpVar);
                }
                return true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("CollectEventViewerLog failed with exception:" + ex);
                return false;
            }
        }

        /// <summary>
        /// Writes every event of channel LogName, in reader order, as "[time] [level] [provider]
        /// [description]" lines into EventViewerLog\LogName.txt. Each event also calls
        /// updateProgress(0), so _logCount grows with the number of events read and drives the tier
        /// shown by updateProgress. Exceptions from creating the query, reader or file propagate to
        /// CollectEventViewerLog.
        /// </summary>
        private void CollectSystemLog(string LogName)
        {
            EventLogQuery query = new EventLogQuery(LogName, PathType.LogName);
            EventLogReader reader = new EventLogReader(query);
            EventRecord eventInstance = reader.ReadEvent();

            Directory.CreateDirectory(Path.Combine(dest_work_path, "EventViewerLog"));
            FileStream fs = new FileStream(Path.Combine(dest_work_path, "EventViewerLog\\" + LogName + ".txt"), FileMode.OpenOrCreate);
            StreamWriter sw = new StreamWriter(fs);
            // Keeps a reference to the stream being written in the _currentFS field.
            _currentFS = fs;
            while (eventInstance != null)
            {
                try
                {
                    string creatTime = "";
                    string Level = "";
                    string provider = "";
                    string FormatDesc = "";

                    updateProgress(0);

                    if (eventInstance.TimeCreated.HasValue)
                    {
                        creatTime = eventInstance.TimeCreated.ToString();
                    }

                    if (eventInstance.ProviderName != null)
                    {
                        provider = eventInstance.ProviderName;
                    }

                    // Resolving the level name or the formatted description can throw
                    // EventLogException. Both fields then become N/A, while the time and provider
                    // already read are kept on the line.
                    try
                    {
                        if (eventInstance.LevelDisplayName != null)
                        {
                            Level = eventInstance.LevelDisplayName;
                        }

                        FormatDesc = eventInstance.FormatDescription();
                        if (FormatDesc == null)
                        {
                            FormatDesc = "";
                        }
                    }
                    catch (EventLogException e)
                    {
                        utilities.Utils.Log.Error("the discription for event Id 0 cannot be found." + e.ToString());
                        FormatDesc = "N/A";
                        Level = "N/A";
                    }

                    // Example output line: "[<TimeCreated>] [Error] [<provider>] [<description>]".
                    // An empty field shows as "[]".
                    sw.WriteLine("[" + creatTime+ "] [" + Level + "] [" + provider + "] [" + FormatDesc + "]");
                    eventInstance = reader.ReadEvent();
                }
                catch (EventLogNotFoundException ex)
                {
                    utilities.Utils.Log.Error("CollectSystemLog() EventLogNotFoundException event log error :" + ex.ToString());
                }
            }

            // Flush and close each sit in their own empty catch, so a failure in one neither skips
            // the other nor reaches the caller.
            try
            {
                sw.Flush();
            }
            catch
            {
            }
            try
            {
                fs.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the file named by srv_file from the drive root. An existing destination is first
        /// removed through DeleteFile, which clears a read-only attribute that would otherwise make
        /// File.Copy fail even with overwrite. A missing source gives true.
        /// </summary>
        private bool CollectSDR()
        {
            try
            {
                if (File.Exists(src_srv_path))
                {
                    if (File.Exists(dest_srv_path))
                    {
                        DeleteFile(dest_srv_path);
                    }
                    File.Copy(src_srv_path, dest_srv_path, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("CollectSDR failed with exception:" + ex);
                return false;
            }
        }
        /// <summary>
        /// Mounts the EFI system partition at mnt_root\esp and copies diags_current.xml and
        /// diags_previous.xml from its EFI logs folder, replacing older copies. Unsupported
        /// platforms return false before mounting. Errors go only to the console, not to the log.
        /// </summary>
        private bool CollectTorritixDiagsXML()
        {
            List<string> sourceFiles = new List<string>(){
                "diags_current.xml",
                "diags_previous.xml"
            };
            string work_path, srcfile, dstfile;
            if (UpdateChecker.isSupported() == false)
            {
                return false;
            }

            try
            {
                work_path = Path.Combine(mnt_root, "esp");
                System.IO.Directory.CreateDirectory(mnt_root);
                PartitionHelper.mount_esp(work_path);

                string logs_path = Path.Combine(work_path, "EFI\\Torritix\\logs");
                foreach (string fileval in sourceFiles)
                {
                    srcfile = Path.Combine(logs_path, fileval);
                    dstfile = Path.Combine(dest_work_path, fileval);
                    if (File.Exists(srcfile))
                    {
                        if (File.Exists(dstfile))
                        {
                            DeleteFile(dstfile);
                        }
                        File.Copy(srcfile, dstfile, true);
                    }
                }
                PartitionHelper.umount_esp(work_path);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetBaseException().Message);
                return false;
            }
        }

		/// <summary>
		/// Copies Versions.ini from Recovery\OEM\Logs on the system drive. It gives true only when
		/// the source exists and the copy succeeds. File.Copy is called without overwrite, so an
		/// existing destination throws, is logged, and gives false.
		/// </summary>
		private bool CollectRecoveryVersionInfo()
		{
			bool is_successful = false;

			try
			{
				string dataFile = Path.Combine(OEMLogDirectory, oem_version);

				if (System.IO.File.Exists(dataFile))
				{
					if (!Directory.Exists(dest_work_path))
					{
						Directory.CreateDirectory(dest_work_path);
					}

					string destVersionFile = Path.Combine(dest_work_path, oem_version);
					System.IO.File.Copy(dataFile, destVersionFile);

					is_successful = true;
				}

			}
            catch (Exception ex)
			{
				utilities.Utils.Log.Error("collect recovery oem version fail " + ex.ToString());
			}

			return is_successful;
		}

		/// <summary>
		/// Copies the plugin manifest folder and the backend manifest folder into separate archive
		/// folders. Both share one try, so a failure on the first skips the second.
		/// </summary>
		private void CollectManifestFile()
		{
			try
			{
                if (Directory.Exists(ManifestDirectory))
				{
                    CopyDirectory(ManifestDirectory, exp_dir_manifest);
				}

                if (Directory.Exists(BackendManifestDirectory))
                {
                    CopyDirectory(BackendManifestDirectory, exp_dir_backendmanifest);
                }
			}
            catch (Exception ex)
			{
				utilities.Utils.Log.Error("collect menifest file fail " + ex.ToString());
			}
		}

        /// <summary>
        /// Copies the Windows-side sys_settings_win.xml, then mounts the support partition and
        /// copies sys_settings_sos.xml from both apps\bin and data. The bin and data subfolders
        /// keep the two same-named files apart. Unlike the other mount steps, there is no
        /// UpdateChecker.isSupported check here.
        /// </summary>
        private void CollectSysSettingFiles()
        {
            try
            {
                if (!System.IO.Directory.Exists(exp_dir_syssetting))
                    System.IO.Directory.CreateDirectory(exp_dir_syssetting);

                if (System.IO.Directory.Exists(settings_dir_base))
                {
                    string win_settings_file = Path.Combine(settings_dir_base, "sys_settings_win.xml");
                    string dstFile = Path.Combine(exp_dir_syssetting, "sys_settings_win.xml");
                    if (File.Exists(win_settings_file))
                    {
                        File.Copy(win_settings_file, dstFile);
                    }
                }

                PartitionHelper.mount_dellsupport(dsp_mnt_base);

                string bin_settings_file = Path.Combine(dsp_mnt_base, "apps", "bin", "sys_settings_sos.xml");
                string dst_bin_settings_file = Path.Combine(exp_dir_syssetting, "bin", "sys_settings_sos.xml");
                string data_settings_file = Path.Combine(dsp_mnt_base, "data", "sys_settings_sos.xml");
                string dst_data_settings_file = Path.Combine(exp_dir_syssetting, "data", "sys_settings_sos.xml");

                if (File.Exists(bin_settings_file))
                {
                    string destDir = Path.Combine(exp_dir_syssetting, "bin");
                    if (!System.IO.Directory.Exists(destDir))
                        System.IO.Directory.CreateDirectory(destDir);
                    File.Copy(bin_settings_file, dst_bin_settings_file);
                }

                if (File.Exists(data_settings_file))
                {
                    string destDir = Path.Combine(exp_dir_syssetting, "data");
                    if (!System.IO.Directory.Exists(destDir))
                        System.IO.Directory.CreateDirectory(destDir);
                    File.Copy(data_settings_file, dst_data_settings_file);

                }

                PartitionHelper.umount_dellsupport(dsp_mnt_base);
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Failed while collect system setting files. (Error: " + ex.ToString() + ")");
            }

        }
        
        
        /// <summary>
        /// For each name in DorviNor.MainOSContents.dcu_log_filenames, copies the file from
        /// dcu_log_dir under CommonApplicationData into dcu_destination_dir in the work folder. A
        /// missing file logs a warning and a false result from FileUtils.CopyFileQuietly logs an
        /// error; in both cases the loop continues.
        /// </summary>
        private void CollectDCULogs()
        {
            try
            {
                string source_dcu_log_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DorviNor.MainOSContents.dcu_log_dir);
                for (int i = 0; i < DorviNor.MainOSContents.dcu_log_filenames.Length; ++i)
                {
                    string sourceFilePath = Path.Combine(source_dcu_log_dir, DorviNor.MainOSContents.dcu_log_filenames[i]);
                    FileInfo fileInfo = new FileInfo(sourceFilePath);
                    if (fileInfo.Exists)
                    {
                        string destinationFilePath = Path.Combine(Path.Combine(dest_work_path, DorviNor.MainOSContents.dcu_destination_dir), fileInfo.Name);
                        if (!FileUtils.CopyFileQuietly(sourceFilePath, destinationFilePath))
                        {
                            utilities.Utils.Log.Error(string.Format("Failed to copy DCU log {0}.", fileInfo.Name));
                        }
                    }
                    else
                    {
                        utilities.Utils.Log.Warning(string.Format("System didn't find DCU log file {0}.", fileInfo.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Failed while collect system setting files. (Error: " + ex.ToString() + ")");
            }
        }
        
        /// <summary>
        /// Copies the single file whose path comes from
        /// OSRIUtils.OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk into
        /// CloudOSRI_destination_dir, keeping its name. A missing file only logs a warning.
        /// </summary>
        private void CollectCloudOSRILogs()
        {
            try
            {
                string cloudOSRILogPath = OSRIUtils.OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk();
                FileInfo fileInfo = new FileInfo(cloudOSRILogPath);
                if (fileInfo.Exists)
                {
                    string destinationFilePath = Path.Combine(Path.Combine(dest_work_path, DorviNor.MainOSContents.CloudOSRI_destination_dir), fileInfo.Name);
                    if (!FileUtils.CopyFileQuietly(cloudOSRILogPath, destinationFilePath))
                    {
                        utilities.Utils.Log.Error(string.Format("Failed to copy Cloud OSRI log {0}.", fileInfo.Name));
                    }
                }
                else
                {
                    utilities.Utils.Log.Warning(string.Format("System didn't find Cloud OSRI log file {0}.", fileInfo.Name));
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Collect Cloud OSRI log file failed. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Mounts the EFI system partition at bcd_mnt_base and has Utils.ExportBCDFiles write into
        /// the work folder. The unmount in finally has its own catch, so an unmount error is logged
        /// without changing the returned value.
        /// </summary>
        private bool CollectBCDFiles()
        {
            try
            {
                if (!System.IO.Directory.Exists(bcd_mnt_base))
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(bcd_mnt_base));
                PartitionHelper.mount_esp(bcd_mnt_base);
                Utils.ExportBCDFiles(bcd_mnt_base, dest_work_path, string.Empty);

                return true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Failed while collect BCD files. (Error: " + ex.ToString() + ")");
                return false;
            }
            finally
            {
                try
                {
                    PartitionHelper.umount_esp(bcd_mnt_base);
                }
                catch (Exception ex)
                {
                    utilities.Utils.Log.Error("Failed to unmount BCD partition. (Error: " + ex.ToString() + ")");
                }
            }
        }


        /// <summary>
        /// Gathers the Panther setupact.log, the UnattendGC setupact.log, ReAgent.xml, csup.txt and
        /// the reagentc status into WindowsSetup. The second setupact.log is renamed
        /// UnattendGC_setupact.log because both sources share a name. ReAgent.xml goes through
        /// XMLNondestructiveCopy, and missing files are logged at Info level. The plain File.Copy
        /// calls do not overwrite, so an existing destination throws and ends the step with false.
        /// </summary>
        private bool CollectWindowsSetupLogs()
        {
            try
            {
                string system_directory = Environment.SystemDirectory;
                string root = Utils.GetSystemDrive();


                string windows_setup_log = Utils.UnifyFileFullName(Path.Combine(root, @"Windows\Panther\setupact.log"));
                string gc_setup_log = Utils.UnifyFileFullName(Path.Combine(root, @"Windows\Panther\UnattendGC\setupact.log"));
                string reagent_xml = Path.Combine(system_directory, @"Recovery\ReAgent.xml");
                //CSUP files from C:/windows
                string csup_txt = Utils.UnifyFileFullName(Path.Combine(root, @"Windows\csup.txt"));
                string destinationRoot = Path.Combine(dest_work_path, "WindowsSetup");
                if (!System.IO.Directory.Exists(destinationRoot))
                    System.IO.Directory.CreateDirectory(destinationRoot);

                if (File.Exists(windows_setup_log))
                    File.Copy(windows_setup_log, Path.Combine(destinationRoot, "setupact.log"));
                else
                    utilities.Utils.Log.Info("Windows setup file doesn't exist. (File: " + windows_setup_log + ")");

                if (File.Exists(gc_setup_log))
                    File.Copy(gc_setup_log, Path.Combine(destinationRoot, "UnattendGC_setupact.log"));
                else
                    utilities.Utils.Log.Info("Windows setup file doesn't exist. (File: " + gc_setup_log + ")");

                if (File.Exists(reagent_xml))
                    XMLNondestructiveCopy(reagent_xml, Path.Combine(destinationRoot, "reagent.xml"));
                else
                    utilities.Utils.Log.Info("Windows setup file doesn't exist. (File: " + reagent_xml + ")");

                if (File.Exists(csup_txt))
                    File.Copy(csup_txt, Path.Combine(destinationRoot, "csup.txt"));
                else
                    utilities.Utils.Log.Info("Windows setup file doesn't exist. (File: " + csup_txt + ")");

                Utils.ExportReagentcInfoOutput(Path.Combine(destinationRoot, "reagentc_status.log"));
                return true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Failed while collect windows setup files. (Error: " + ex.ToString() + ")");
                return false;
            }
        }

        /// <summary>
        /// Creates the parent of image_mnt_base and passes it, together with the output path
        /// Image_part_contents.log, to Utils.ExportWimsInImagePartition.
        /// </summary>
        private bool ExportWimInfoInImagePartition()
        {
            try
            {
                if (!System.IO.Directory.Exists(image_mnt_base))
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(image_mnt_base));
                string destinationFilePath = Path.Combine(dest_work_path, "Image_part_contents.log");
                Utils.ExportWimsInImagePartition(destinationFilePath, image_mnt_base);
                return true;
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Failed while collect windows setup files. (Error: " + ex.ToString() + ")");
                return false;
            }
        }
        
        /// <summary>
        ///  Simple wrapper for the cmd COPY command, used to copy XML files without hitting File locks.
        /// </summary>
        /// <param name="argSourceFilePath">Source XML file path</param>
        /// <param name="argDestinationPath">Destination file path</param>
        private void XMLNondestructiveCopy(string argSourceFilePath, string argDestinationPath)
        {
            try
            {
                // Removing an existing destination first means COPY never finds a file to
                // overwrite and so never stops to ask for confirmation.
                if (File.Exists(argDestinationPath))
                    File.Delete(argDestinationPath);
                // In a 32-bit process on 64-bit Windows, System32 is redirected to the 32-bit
                // folder. The Sysnative alias reaches the native cmd.exe instead.
                string cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess) ? @"Sysnative\cmd.exe" : @"System32\cmd.exe");
                // A double quote would end a quoted argument early, and cmd expands percent signs,
                // so paths containing either are refused and nothing is copied.
                if (argSourceFilePath.IndexOfAny(new char[] { '"', '%' }) >= 0 || argDestinationPath.IndexOfAny(new char[] { '"', '%' }) >= 0)
                {
                    utilities.Utils.Log.Error("Unsafe characters in copy path.");
                    return;
                }
                string argsString = "/c COPY \"" + argSourceFilePath + "\" \"" + argDestinationPath + "\"";
                if (!File.Exists(cmd))
                {
                    utilities.Utils.Log.Error("cmd.exe deson't exist.");
                    return;
                }

                ProcessStartInfo startinfo = new ProcessStartInfo(cmd, argsString);
                startinfo.UseShellExecute = false;
                startinfo.RedirectStandardOutput = true;
                startinfo.WindowStyle = ProcessWindowStyle.Hidden;
                startinfo.CreateNoWindow = true;

                using (Process process = new Process()
                {
                    StartInfo = startinfo
                })
                {
                    process.Start();
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Failed when make nondestructive file copy through windows command. Error: " + ex.Message);
            }

            return;
        }

        /// <summary>
        /// Copies six named reset logs from $SysReset\Logs on the system drive into PBREventLogs,
        /// overwriting older copies and skipping files that are absent. A missing $SysReset\Logs
        /// folder is logged and still gives true.
        /// </summary>
        private bool ExportPBREventLog()
        {
            try
            {
                string source = Utils.UnifyFileFullName(Path.Combine(Utils.GetSystemDrive(), @"$SysReset\Logs\"));
                if(Directory.Exists(source))
                {
                    List<string> destFiles = new List<string>();
                    destFiles.Add("diagerr.xml");
                    destFiles.Add("diagwrn.xml");
                    destFiles.Add("SessionID.xml");
                    destFiles.Add("setupact.log");
                    destFiles.Add("setuperr.log");
                    destFiles.Add("Timestamp.xml");
                    string destination = Path.Combine(dest_work_path, @"PBREventLogs");
                    if (!Directory.Exists(destination))
                        Directory.CreateDirectory(destination);
                    for(int i=0; i<destFiles.Count; i++)
                    {
                        string sourceFilePath = Path.Combine(source, destFiles[i]);
                        if (File.Exists(sourceFilePath))
                        {
                            string destinationFilePath = Path.Combine(destination, destFiles[i]);
                            File.Copy(sourceFilePath, destinationFilePath, true);
                        }
                    }
                }
                else
                {
                    utilities.Utils.Log.Info("$SysReset folder doesn't exist.");
                }
                return true;
            }
            catch(Exception ex)
            {
                utilities.Utils.Log.Error("Failed while collect PBR event log files. (Error: " + ex.ToString() + ")");
                return false;
            }
        }

        /// <summary>
        /// Control function to collect logs into an archive file
        /// </summary>        
        public bool SaveAllLogsIntoZipArchive()
        {
            try
            {
                // Clearing work_dir_base first removes leftovers from earlier runs, including
                // read-only files. A failure here is only logged.
                utilities.Utils.DeleteReadOnlyDirectory(work_dir_base, true);
            }catch(Exception ex)
            {
                utilities.Utils.Log.Error("SaveAllLogsIntoZipArchive failed to delete work_dir_base. Exception:" + ex);
            }

            // Progress values below 20 are replaced inside updateProgress by a tier based on
            // _logCount, so the early calls show 5, 10 or 18 rather than these numbers.
            updateProgress(0);
            CollectEventViewerLog();
            
            updateProgress(1);
            CollectBiosLog();
            updateProgress(2);
            CollectDiskInfoLog();
            updateProgress(3);
            CollectMailboxLog();
            updateProgress(4);
            CollectOsProfileLog();
                                                  
            updateProgress(5);
            CollectBuildinfoLog();

            updateProgress(7);
            Collect_MainOSBuildinfoLog();

            updateProgress(8);
            Collectsoswimversion();

            updateProgress(9);
            CollectWinreversion();

            updateProgress(10);
            CollectManifestFile();

            updateProgress(11);
            CollectTelemetryFile();

            updateProgress(20);
            CollectSDR();

            updateProgress(25);
            CollectPrisaRixLog();

            updateProgress(35);
            CollectMainOsLog();

            updateProgress(40);
            CollectRecoveryVersionInfo();

            updateProgress(45);
            //Diags Collect Log
            CollectTorritixDiagsXML();

            updateProgress(50);
            CollectWINRELog();

            updateProgress(55);
            // NVRAM collection runs only when Utils.IsReleaseBuild is false.
            if(false == Utils.IsReleaseBuild())
            {
                updateProgress(60);
                CollectNVRAMData();
            }
            
            CollectCloudSOSLog();
            
            updateProgress(75);
            CollectBCDFiles();

            updateProgress(80);
            CollectWindowsSetupLogs();

            updateProgress(81);
            ExportWimInfoInImagePartition();

            updateProgress(82);
            ExportPBREventLog();

            updateProgress(83);
            CollectSysSettingFiles();

            updateProgress(84);
            CollectDCULogs();

            updateProgress(85);
            CollectCloudOSRILogs();
            
            //generating zip file
            updateProgress(86);
            try
            {
                // File.Delete does not throw for a missing file, so the catch covers only access
                // or lock errors.
                System.IO.File.Delete(dest_zip_path);
            }
            catch (Exception)
            {}
            try
            {
                // With includeBaseDirectory false, entries are stored relative to dest_work_path,
                // so the archive root holds MainosLog, UpdateLog and the other top-level folders
                // and files directly.
                ZipFile.CreateFromDirectory(dest_work_path, dest_zip_path, CompressionLevel.Optimal, false);
            }
            catch (Exception)
            {
                utilities.Utils.Log.Error("Failed to create zip!");
            }
            updateProgress(90);

            // Overwrite is true, so the user may pick an existing file as the target.
            File.Copy(dest_zip_path, saveFileName, true);

            try
            {
                // Deleting work_dir_base removes both the work tree and the intermediate logs.zip.
                Directory.Delete(work_dir_base, true);
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Failed to delete workin folder! Exception:" + ex);
            }
            return true;
        }

        /// <summary>
        /// Any ratio below 20 is replaced by a tier from _logCount: under 800 gives 5, 801 to 19999
        /// gives 10, and everything else gives 18. Exactly 800 matches neither test and also gives
        /// 18; for example, 1000 exported events show 10%. Values of 20 and above pass unchanged.
        /// Invoke waits for the UI thread, so each increment of _logCount has finished before the
        /// next tier test reads it.
        /// </summary>
        private void updateProgress(int ratio)
        {
            if (ratio < 20)
            {
                if (800 > _logCount)
                    ratio = 5;
                else if (800 < _logCount && 20000 > _logCount)
                    ratio = 10;
                else ratio = 18;
            }
            this.Invoke(new Action(() =>
            {
                _logCount++;
                // Right-to-left layouts place the percent sign first, for example "%10" instead of
                // "10%". The third line shows the call count.
                if (RightToLeftLayout)
                {
                    ProgressBarTips.Text = string.Format("{0} \n %{1} \n {2}", GetApplicationResource(_ProgressResKey), ratio, _logCount);
                }
                else
                {
                    ProgressBarTips.Text = string.Format("{0} \n {1}% \n {2}", GetApplicationResource(_ProgressResKey), ratio, _logCount);
                }
            }));
        }

        /// <summary>
        /// Deletes depth first: subfolders, then the files in this folder, then the folder itself
        /// through FileSysUtils.TryToDeleteDirectory. A null, empty or missing path returns
        /// immediately.
        /// </summary>
        private void DeleteRecursionDirectory(string strDirectory)
        {
            if (string.IsNullOrEmpty(strDirectory) || !Directory.Exists(strDirectory))
            {
                return;
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(strDirectory);
            foreach (DirectoryInfo subDirectoryInfo in directoryInfo.GetDirectories())
            {
                DeleteRecursionDirectory(subDirectoryInfo.FullName);
            }

            foreach (FileInfo subFileInfo in directoryInfo.GetFiles())
            {
                subFileInfo.Delete();
            }
            FileSysUtils.TryToDeleteDirectory(strDirectory);
        }

        #region Copy Operation

        /// <summary>
        /// Recursive copy: the files at this level go through CopyFile, then each subfolder not
        /// named "sec" is copied into a same-named subfolder of destDirectory. Each path is passed
        /// to Utils.Log.FatalIf with a condition that is true when it lacks a trailing backslash or
        /// slash. A missing source is logged and then created, so the call copies nothing instead
        /// of throwing.
        /// </summary>
        public static void CopyDirectory(string sourceDirectory, string destDirectory)
        {
            Utils.Log.FatalIf(!sourceDirectory.EndsWith("\\") && !sourceDirectory.EndsWith("/"), "CopyDirectory wrong sourceDirectory:" + sourceDirectory);
            Utils.Log.FatalIf(!destDirectory.EndsWith("\\") && !destDirectory.EndsWith("/"), "CopyDirectory wrong destDirectory:" + destDirectory);

            if (!Directory.Exists(sourceDirectory))
            {
                Utils.Log.Error("CopyDirectory sourceDirectory doesn't exist! sourceDirectory:" + sourceDirectory);
                Directory.CreateDirectory(sourceDirectory);
            }

            if (!Directory.Exists(destDirectory))
            {
                Directory.CreateDirectory(destDirectory);
            }
            CopyFile(sourceDirectory, destDirectory);
            foreach (string d in Directory.GetDirectories(sourceDirectory))
            {
				DirectoryInfo tempDirInfo = new DirectoryInfo(d);
				// The == comparison is ordinal and case-sensitive, so a folder named "Sec" or
				// "SEC" is still copied.
				if (tempDirInfo.Name == "sec")
				{
					continue;
				}
                // For source C:\x and subfolder C:\x\logs, getSubPath returns "logs", so the copy
                // lands in destDirectory\logs.
                string destinationSubDirectory = Path.Combine(destDirectory, getSubPath(sourceDirectory, d));
                CopyDirectory(d, destinationSubDirectory);
            }
        }

        /// <summary>
        /// Copies only the files directly inside sourceDirectory, without recursion, keeping their
        /// names. Both branches copy; the overwrite flag matters only when the destination already
        /// exists.
        /// </summary>
        public static void CopyFile(string sourceDirectory, string destDirectory)
        {
            Utils.Log.FatalIf(!sourceDirectory.EndsWith("\\") && !sourceDirectory.EndsWith("/"), "CopyFile wrong sourceDirectory:" + sourceDirectory);
            Utils.Log.FatalIf(!destDirectory.EndsWith("\\") && !destDirectory.EndsWith("/"), "CopyFile wrong destDirectory:" + destDirectory);
            foreach (string f in Directory.GetFiles(sourceDirectory))
            {
                string destinationFile = Path.Combine(destDirectory, getSubPath(sourceDirectory, f));
                if (File.Exists(destinationFile))
                {
                    File.Copy(f, destinationFile, true);
                }
                else
                {
                    File.Copy(f, destinationFile);
                }
            }            
        }


        /// <summary>
        /// The attributes are tested by searching their text form for "ReadOnly". Setting Normal
        /// then drops every other attribute as well, so File.Delete is not refused for a read-only
        /// file.
        /// </summary>
        public static void DeleteFile(string destinationFile)
        {
            FileInfo fi = new FileInfo(destinationFile);
            if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
            {
                fi.Attributes = FileAttributes.Normal;
            }
            File.Delete(destinationFile);
        }


        #endregion

		/// <summary>
		/// Assumes fullPath starts with baseDir. For baseDir "C:\logs" and fullPath
		/// "C:\logs\a\b.txt", Substring gives "\a\b.txt" and the leading separator is stripped,
		/// giving "a\b.txt".
		/// </summary>
		private static string getSubPath(string baseDir, string fullPath)
		{
			string result = fullPath.Substring(baseDir.Length);
			if (result.StartsWith("\\") || result.StartsWith("/"))
			{
				result = result.Substring(1);
			}
			return result;
		}

		/// <summary>
		/// Aborts the worker when the form closes mid-run. When no capture was ever started the
		/// field is null and nothing happens.
		/// </summary>
		private void LogExportForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_logThread != null)
                _logThread.Abort();
        }

        private void CloseFormBut_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Counts updateProgress calls. It is read for the progress tier and shown as the third
        /// line of ProgressBarTips.
        /// </summary>
        private int _logCount;
        private Thread _logThread;
        /// <summary>
        /// isFinish switches CaptureBtn to closing the form; isInProgress is true while the worker
        /// runs and is checked for Alt+F4 in LogExportForm_KeyDown.
        /// </summary>
        private bool isFinish;
        private bool isInProgress;
        /// <summary>
        /// Set from the save dialog before the worker starts, and read only at the end of
        /// SaveAllLogsIntoZipArchive.
        /// </summary>
        private string saveFileName;
        private FileStream _currentFS;

        /// <summary>
        /// Runs at load and again through SetCulture via OnLoad(null). It copies
        /// Resx.Resource.Culture to the thread's UI culture, which GetApplicationResource's lookups
        /// use, then reloads the layout direction and every localized text.
        /// </summary>
        private void LogExportForm_Load(object sender, EventArgs e)
        {
            KeyPreview=true;
            // Reinstate settings at load event to prevent messing up designer window.
            Thread.CurrentThread.CurrentUICulture = Resx.Resource.Culture;
            UIHelper.setupFormDirectionBasedOnCurrentCultureInfomation(this);
            logProgressBar.RightToLeftLayout = RightToLeftLayout;
            #region UserControl Language/CurrentCulture Adaption
            CollectionName.Text = GetApplicationResource(_NameResKey);
            CaptureBtn.Text = GetApplicationResource(_CaptureResKey);
            ProgressBarTips.Text = GetApplicationResource(_ProgressResKey);
            FunctionTips.Text = GetApplicationResource(_FunctionResKey);
            CollectTitle.Text = GetApplicationResource(_TitleResKey);
            #endregion
            // This global switch stops controls from throwing when LogThreadCallBack and other
            // worker-thread code change them directly.
            Control.CheckForIllegalCrossThreadCalls = false;
        }

        /// <summary>
        /// Resource keys looked up through GetApplicationResource for the form's texts and
        /// messages.
        /// </summary>
        private const string _NameResKey = "COLLECTION_NAME";
        private const string _CaptureResKey = "BUTTON_CAPTURE";
        private const string _FunctionResKey = "COLLECTION_FUNCTION";
        private const string _TitleResKey = "COLLECTION_TITLE";
        private const string _AdmResKey = "PRIVILEGE_ADMINISTRATOR";
        private const string _ProgressResKey = "PROGRESS";
        /// <summary>
        /// Builds a new ResourceManager for "LogCollectionTool.Resx.Resource" in this assembly on
        /// every call and looks the key up with the current UI culture. A missing key yields null
        /// from GetString, and an exception yields the empty string.
        /// </summary>
        public static string GetApplicationResource(string strResourceKey)
        {
            string strResult = "";
            try
            {
                ResourceManager resources = new ResourceManager("LogCollectionTool.Resx.Resource", typeof(LogExportForm).Assembly);
                strResult = resources.GetString(strResourceKey);
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("Exception occurred when GetApplicationResource : " + ex);
            }
            return strResult;
        }

        /// <summary>
        /// The label3 handlers are wired to CollectTitle and the label4 handlers to label4. Both
        /// pairs drag the borderless form by the cursor's movement.
        /// </summary>
        private void label3_MouseDown(object sender, MouseEventArgs e)
        {
            mov = true;

            xpos = Control.MousePosition.X;
            ypos = Control.MousePosition.Y;
        }

        /// <summary>
        /// Leaving the label ends the drag, so moving the cursor quickly off the label stops the
        /// form from following.
        /// </summary>
        private void label3_MouseLeave(object sender, EventArgs e)
        {
            xpos = 0;
            ypos = 0;
            mov = false;
        }

        /// <summary>
        /// Moves the form by the cursor's change and makes the new position the reference. Pressing
        /// at (100, 50) and moving to (110, 45) shifts the form 10 pixels right and 5 pixels up.
        /// </summary>
        private void label3_MouseMove(object sender, MouseEventArgs e)
        {
            if (mov)
            {
                // 修改窗体位置
                this.Left = this.Left + (Control.MousePosition.X - xpos);
                this.Top = this.Top + (Control.MousePosition.Y - ypos);

                // 保存当前鼠标位置
                xpos = Control.MousePosition.X;
                ypos = Control.MousePosition.Y;
            }

        }

        private void label3_MouseUp(object sender, MouseEventArgs e)
        {
            mov = false;
        }

        /// <summary>
        /// Same drag logic as the label3 handlers, kept as separate copies for the header strip
        /// label4.
        /// </summary>
        private void label4_MouseDown(object sender, MouseEventArgs e)
        {
            mov = true;

            xpos = Control.MousePosition.X;
            ypos = Control.MousePosition.Y;
        }

        private void label4_MouseLeave(object sender, EventArgs e)
        {
            xpos = 0;
            ypos = 0;
            mov = false;
        }

        private void label4_MouseMove(object sender, MouseEventArgs e)
        {
            if (mov)
            {
                // 修改窗体位置
                this.Left = this.Left + (Control.MousePosition.X - xpos);
                this.Top = this.Top + (Control.MousePosition.Y - ypos);

                // 保存当前鼠标位置
                xpos = Control.MousePosition.X;
                ypos = Control.MousePosition.Y;
            }

        }

        private void label4_MouseUp(object sender, MouseEventArgs e)
        {
            mov = false;
        }

        /// <summary>
        /// Alt+F4 is marked handled while isInProgress is true, Ctrl+K opens the DisableSos dialog,
        /// and Ctrl+Alt+T switches to the next locale in non-release builds. KeyPreview lets the
        /// form see these keys before the focused control does.
        /// </summary>
        private void LogExportForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F4 && e.Modifiers == Keys.Alt && isInProgress == true)
            {
                e.Handled = true;
            }
            if (e.Control && e.KeyCode == Keys.K)
            {
                DisableSosComponets();
            }
            if (Utils.IsReleaseBuild()==false && e.Control && e.Alt && e.KeyCode==Keys.T)
            {
                TraverseAllSupportedLocales();
            }
        }
		/// <summary>
		/// When the queue is empty it is refilled from Program.LocaleList, then one culture is
		/// taken and applied. Repeated presses step through the list and start over after the last
		/// entry. An empty LocaleList means nothing happens.
		/// </summary>
		void TraverseAllSupportedLocales()
		{
			if (SupportedLocales.Count == 0)
			{
				Program.LocaleList.ForEach((string locale) => SupportedLocales.Enqueue(locale));
			}
			if (SupportedLocales.Count > 0)
			{
				SetCulture(new System.Globalization.CultureInfo(SupportedLocales.Dequeue()));
			}
		}
		/// <summary>
		/// Sets Resource.Culture and reruns the Load handler, which copies it to the thread's UI
		/// culture and reloads all texts. Fonts chosen in the constructor stay as they were.
		/// </summary>
		void SetCulture(System.Globalization.CultureInfo culinfo)
		{
			Resource.Culture = culinfo;
			OnLoad(null);
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button CaptureBtn;
        private System.Windows.Forms.Label FunctionTips;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.Button CloseFormBut;
        private System.Windows.Forms.Label CollectionName;
        private System.Windows.Forms.Label ProgressBarTips;
        /// <summary>
        /// InitializeComponent gives the bar Marquee style, so it animates without a value and the
        /// percentage appears only in ProgressBarTips.
        /// </summary>
        private NewProgressBar logProgressBar;
        private System.Windows.Forms.Label CollectTitle;
        private System.Windows.Forms.PictureBox Delllogo;
        /// <summary>
        /// Header strip across the top of the form that carries the label4 drag handlers.
        /// </summary>
        private System.Windows.Forms.Label label4;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.FunctionTips = new System.Windows.Forms.Label();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.CloseFormBut = new System.Windows.Forms.Button();
			this.CollectionName = new System.Windows.Forms.Label();
			this.ProgressBarTips = new System.Windows.Forms.Label();
			this.CollectTitle = new System.Windows.Forms.Label();
			this.Delllogo = new System.Windows.Forms.PictureBox();
			this.CaptureBtn = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.logProgressBar = new LogCollectionTool.NewProgressBar();
			((System.ComponentModel.ISupportInitialize)(this.Delllogo)).BeginInit();
			this.SuspendLayout();
			// 
			// FunctionTips
			// 
			this.FunctionTips.BackColor = System.Drawing.SystemColors.ButtonShadow;
			this.FunctionTips.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
			this.FunctionTips.ForeColor = System.Drawing.Color.White;
			this.FunctionTips.Location = new System.Drawing.Point(67, 217);
			this.FunctionTips.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.FunctionTips.Name = "FunctionTips";
			this.FunctionTips.Size = new System.Drawing.Size(487, 121);
			this.FunctionTips.TabIndex = 0;
			// 
			// CloseFormBut
			// 
			this.CloseFormBut.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(133)))), ((int)(((byte)(195)))));
			this.CloseFormBut.FlatAppearance.BorderSize = 2;
			this.CloseFormBut.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.CloseFormBut.ForeColor = System.Drawing.Color.White;
			this.CloseFormBut.Location = new System.Drawing.Point(565, 15);
			this.CloseFormBut.Margin = new System.Windows.Forms.Padding(4);
			this.CloseFormBut.Name = "CloseFormBut";
			this.CloseFormBut.Size = new System.Drawing.Size(35, 32);
			this.CloseFormBut.TabIndex = 1;
			this.CloseFormBut.Text = "X";
			this.CloseFormBut.UseVisualStyleBackColor = false;
			this.CloseFormBut.Click += new System.EventHandler(this.CloseFormBut_Click);
			// 
			// CollectionName
			// 
			this.CollectionName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.CollectionName.BackColor = System.Drawing.Color.White;
			this.CollectionName.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F);
			this.CollectionName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(133)))), ((int)(((byte)(195)))));
			this.CollectionName.Location = new System.Drawing.Point(100, 103);
			this.CollectionName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.CollectionName.Name = "CollectionName";
			this.CollectionName.Size = new System.Drawing.Size(400, 98);
			this.CollectionName.TabIndex = 2;
			this.CollectionName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// ProgressBarTips
			// 
			this.ProgressBarTips.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.ProgressBarTips.BackColor = System.Drawing.Color.White;
			this.ProgressBarTips.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
			this.ProgressBarTips.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(133)))), ((int)(((byte)(195)))));
			this.ProgressBarTips.Location = new System.Drawing.Point(20, 415);
			this.ProgressBarTips.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.ProgressBarTips.Name = "ProgressBarTips";
			this.ProgressBarTips.Size = new System.Drawing.Size(577, 122);
			this.ProgressBarTips.TabIndex = 3;
			this.ProgressBarTips.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// CollectTitle
			// 
			this.CollectTitle.AutoSize = true;
			this.CollectTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(133)))), ((int)(((byte)(195)))));
			this.CollectTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F);
			this.CollectTitle.ForeColor = System.Drawing.Color.White;
			this.CollectTitle.Location = new System.Drawing.Point(76, 11);
			this.CollectTitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.CollectTitle.Name = "CollectTitle";
			this.CollectTitle.Size = new System.Drawing.Size(227, 39);
			this.CollectTitle.TabIndex = 5;
			this.CollectTitle.Text = "SupportAssist";
			this.CollectTitle.MouseDown += new System.Windows.Forms.MouseEventHandler(this.label3_MouseDown);
			this.CollectTitle.MouseLeave += new System.EventHandler(this.label3_MouseLeave);
			this.CollectTitle.MouseMove += new System.Windows.Forms.MouseEventHandler(this.label3_MouseMove);
			this.CollectTitle.MouseUp += new System.Windows.Forms.MouseEventHandler(this.label3_MouseUp);
			// 
			// Delllogo
			// 
			this.Delllogo.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(133)))), ((int)(((byte)(195)))));
			this.Delllogo.Image = global::LogCollectionTool.Properties.Resources.Delllogo;
			this.Delllogo.Location = new System.Drawing.Point(20, 11);
			this.Delllogo.Margin = new System.Windows.Forms.Padding(4);
			this.Delllogo.Name = "Delllogo";
			this.Delllogo.Size = new System.Drawing.Size(48, 50);
			this.Delllogo.TabIndex = 6;
			this.Delllogo.TabStop = false;
			// 
			// CaptureBtn
			// 
			this.CaptureBtn.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.CaptureBtn.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(133)))), ((int)(((byte)(195)))));
			this.CaptureBtn.BackgroundImage = global::LogCollectionTool.Properties.Resources.Button;
			this.CaptureBtn.FlatAppearance.BorderSize = 0;
			this.CaptureBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.CaptureBtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F);
			this.CaptureBtn.ForeColor = System.Drawing.Color.White;
			this.CaptureBtn.Location = new System.Drawing.Point(164, 541);
			this.CaptureBtn.Margin = new System.Windows.Forms.Padding(4);
			this.CaptureBtn.Name = "CaptureBtn";
			this.CaptureBtn.Size = new System.Drawing.Size(256, 42);
			this.CaptureBtn.TabIndex = 0;
			this.CaptureBtn.UseVisualStyleBackColor = false;
			this.CaptureBtn.Click += new System.EventHandler(this.FileSelecter_Click);
			// 
			// label4
			// 
			this.label4.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(133)))), ((int)(((byte)(195)))));
			this.label4.Location = new System.Drawing.Point(0, 0);
			this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(620, 62);
			this.label4.TabIndex = 7;
			this.label4.MouseDown += new System.Windows.Forms.MouseEventHandler(this.label4_MouseDown);
			this.label4.MouseLeave += new System.EventHandler(this.label4_MouseLeave);
			this.label4.MouseMove += new System.Windows.Forms.MouseEventHandler(this.label4_MouseMove);
			this.label4.MouseUp += new System.Windows.Forms.MouseEventHandler(this.label4_MouseUp);
			// 
			// logProgressBar
			// 
			this.logProgressBar.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(133)))), ((int)(((byte)(195)))));
			this.logProgressBar.Location = new System.Drawing.Point(107, 379);
			this.logProgressBar.Margin = new System.Windows.Forms.Padding(4);
			this.logProgressBar.Name = "logProgressBar";
			this.logProgressBar.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.logProgressBar.Size = new System.Drawing.Size(407, 32);
			this.logProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.logProgressBar.TabIndex = 4;
			// 
			// LogExportForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(620, 638);
			this.Controls.Add(this.Delllogo);
			this.Controls.Add(this.CollectTitle);
			this.Controls.Add(this.logProgressBar);
			this.Controls.Add(this.ProgressBarTips);
			this.Controls.Add(this.CollectionName);
			this.Controls.Add(this.CloseFormBut);
			this.Controls.Add(this.FunctionTips);
			this.Controls.Add(this.CaptureBtn);
			this.Controls.Add(this.label4);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.KeyPreview = true;
			this.Margin = new System.Windows.Forms.Padding(4);
			this.Name = "LogExportForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "LogCollectionTool";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.LogExportForm_FormClosed);
			this.Load += new System.EventHandler(this.LogExportForm_Load);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.LogExportForm_KeyDown);
			((System.ComponentModel.ISupportInitialize)(this.Delllogo)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		static private Dictionary<System.Windows.Input.Key, bool> _downKeys = new Dictionary<System.Windows.Input.Key, bool>();
        static private object _downKeysMutex = new object();
        static private object _snapshotMutex = new object();
        /// <summary>
        /// Static, so the position in the locale cycle is shared by every instance of the form.
        /// </summary>
        private static Queue<string> SupportedLocales = new Queue<string>();
    }
}
