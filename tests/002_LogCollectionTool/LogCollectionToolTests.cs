/*
 * Runs LogExportForm's own collection code against a fake system drive under one temporary root
 * for the whole process, with SystemDrive, ProgramW6432 and STUB_SOS_FLASH_DIR pointed into it for
 * each test and restored in Dispose. The static constructor makes sure an X display exists before
 * any window is created. One test captures a full zip and checks its entries; one runs
 * CopyDirectory; one drops root privileges and checks that the capture is refused with a message
 * box. Private fields and methods are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LogCollectionTool;
using Xunit;

namespace LogCollectionToolTests
{
    /// <summary>
    /// The log window's collection through its own code, on a test system drive and the folders this machine
    /// has (CommonApplicationData is /usr/share under Mono, so these run as root, as CI does). The window needs
    /// an X display: the one in DISPLAY, else a private Xvfb that ends with the test process.
    /// </summary>
    public class LogCollectionToolTests : IDisposable
    {
        /// <summary>
        /// libc calls: symlink plants a link into the work area, and geteuid/seteuid drop root
        /// privileges and then restore them.
        /// </summary>
        [DllImport("libc")] static extern int symlink(string target, string linkPath);
        [DllImport("libc")] static extern uint geteuid();
        [DllImport("libc")] static extern int seteuid(uint uid);
        [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);

        static readonly string[] Settings = { "SystemDrive", "ProgramW6432", "STUB_SOS_FLASH_DIR" };
        /// <summary>
        /// The values are captured at field initialisation, before the constructor overwrites them,
        /// so Dispose can put back what the process had.
        /// </summary>
        readonly Dictionary<string, string> saved = Settings.ToDictionary(s => s, Environment.GetEnvironmentVariable);
        // One system drive for the process: the window reads part of it into static fields once.
        static readonly string root = Path.Combine(Path.GetTempPath(), "logcollect-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Named after the root's folder name, so logs from different runs do not share a folder;
        /// it is removed in Dispose.
        /// </summary>
        readonly string mainOsLogs;

        public LogCollectionToolTests()
        {
            // Written for every test; the capture test expects it in the zip as torritix.sdr.
            Write("sd/torritix.sdr", "sdr");
            Environment.SetEnvironmentVariable("SystemDrive", Path.Combine(root, "sd"));
            Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(root, "pf"));
            Environment.SetEnvironmentVariable("STUB_SOS_FLASH_DIR", Path.Combine(root, "flash"));
            TestMachine.SetIds();
            mainOsLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Torritix", "SARemediation", "log", Path.GetFileName(root));
        }

        public void Dispose()
        {
            foreach (var setting in saved)
            {
                Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            }
            // mainOsLogs exists only after the capture test creates it, hence the existence check.
            foreach (string dir in new[] { root, mainOsLogs })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>DISPLAY stays set for the process: its window system connects to it once.</summary>
        static LogCollectionToolTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // -terminate ends the server when its last client goes. The connection opened here is held
                // for the life of this process, so that a short-lived client does not end it before.
                Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -terminate -nolisten tcp")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // With -displayfd 1, Xvfb prints the display number it chose on standard output;
                // the colon turns that number into a DISPLAY value.
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
                XOpenDisplay(IntPtr.Zero);
            }
        }

        static string Write(string relativePath, string text)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A null form reads static fields such as work_dir_base, and an instance reads instance
        /// fields; the binding flags allow both kinds.
        /// </summary>
        static object Field(object form, string name)
        {
            return typeof(LogExportForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(form);
        }

        [Fact]
        public void CaptureZipsWhatThisMachineHasAndKeepsLeftoverMounts()
        {
            Write("sd/Recovery/OEM/Logs/Versions.ini", "[Versions]");
            Write("sd/ProgramData/Torritix/SARemediation/plugin/manifests/m.xml", "<m/>");
            Write("sd/$SysReset/Logs/setupact.log", "reset");
            Write("sd/$SysReset/Logs/other.log", "not collected");
            Write("pf/Torritix/SARemediation/agent/buildinfo.txt", "agent 1.2");
            Directory.CreateDirectory(Path.Combine(mainOsLogs, "sub", "sec"));
            File.WriteAllText(Path.Combine(mainOsLogs, "sub", "a.log"), "main os");
            File.WriteAllText(Path.Combine(mainOsLogs, "sub", "sec", "b.log"), "secret");
            string zip = Path.Combine(root, "out", "logs.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));

            using (LogExportForm form = new LogExportForm())
            {
                // Reading Handle forces the window to be created, which needs the display.
                Assert.NotEqual(IntPtr.Zero, form.Handle);
                // A mount left by a failed run: the start clears the work area but never enters the partition.
                string workBase = (string)Field(null, "work_dir_base");
                string partitionFile = Write("partition/EFI/keep.txt", "esp");
                Directory.CreateDirectory(Path.Combine(workBase, "mount", "old"));
                // symlink returns 0 on success; the link makes the work area look as if it holds a
                // mounted partition, and the file behind it must survive the cleanup.
                Assert.Equal(0, symlink(Path.Combine(root, "partition"), Path.Combine(workBase, "mount", "old", "esp")));
                // Setting saveFileName directly means the save dialog is never shown.
                typeof(LogExportForm).GetField("saveFileName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, zip);

                Assert.True(form.SaveAllLogsIntoZipArchive());

                Assert.True(File.Exists(partitionFile));
                Assert.False(Directory.Exists(workBase));
            }

            using (var archive = Ionic.Zip.ZipFile.Read(zip))
            {
                var names = archive.Entries.Select(e => e.FileName).ToList();
                string mainOs = "MainosLog/" + Path.GetFileName(mainOsLogs) + "/sub/";
                foreach (string name in new[] { "torritix.sdr", "Versions.ini", "manifest/m.xml", "PBREventLogs/setupact.log",
                    "buildinfoMOS_agent.txt", mainOs + "a.log", "BIOSRelat.log", "diskstatus.log" })
                {
                    Assert.Contains(name, names);
                }
                // Files under any folder named sec are left out, and from $SysReset\Logs only
                // setupact.log is collected.
                Assert.DoesNotContain(mainOs + "sec/b.log", names);
                Assert.DoesNotContain("PBREventLogs/other.log", names);
                // The mailbox is exported as JSON, without private fields.
                using (var stream = new MemoryStream())
                {
                    archive["mailboxsave.dat"].Extract(stream);
                    Assert.StartsWith("json:", Encoding.ASCII.GetString(stream.ToArray()));
                }
            }
        }

        [Fact]
        public void CopyDirectoryOverwritesAndSkipsSecAtAnyDepth()
        {
            // The trailing slash is there because the assertions append file names directly to
            // dst.
            string src = Path.Combine(root, "src") + "/", dst = Path.Combine(root, "dst") + "/";
            Write("src/a.log", "new");
            Write("src/d/sec/x.log", "secret");
            Write("src/d/e/y.log", "deep");
            // The old a.log must be overwritten with "new".
            Write("dst/a.log", "old");

            LogExportForm.CopyDirectory(src, dst);

            Assert.Equal("new", File.ReadAllText(dst + "a.log"));
            Assert.Equal("deep", File.ReadAllText(dst + "d/e/y.log"));
            Assert.False(Directory.Exists(dst + "d/sec"));
        }

        [Fact]
        public void CaptureRefusesNonAdministrator()
        {
            // Holds the type name of any other form the timer finds open; it stays null if none
            // appears.
            string shown = null;
            using (LogExportForm form = new LogExportForm())
            using (Timer closer = new Timer() { Interval = 200 })
            {
                Assert.NotEqual(IntPtr.Zero, form.Handle);
                // The Windows Forms timer ticks on the UI thread, including inside the modal loop
                // of a dialog the click opens, so it closes that dialog and lets Invoke return.
                closer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        shown = open.GetType().Name;
                        open.Close();
                    }
                };
                closer.Start();
                bool wasRoot = geteuid() == 0;
                // When the test runs as root, the effective uid is switched away and the switch
                // must succeed; when it does not run as root, the process is already unprivileged.
                Assert.True(!wasRoot || seteuid(65534) == 0);
                try
                {
                    typeof(LogExportForm).GetMethod("FileSelecter_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(form, new object[] { null, EventArgs.Empty });
                }
                finally
                {
                    // Restores root in finally, so a failed click does not leave the later tests
                    // without privileges.
                    if (wasRoot)
                    {
                        seteuid(0);
                    }
                }
                Assert.Equal("MessageBoxForm", shown);
                // A refused capture starts no log thread and leaves the progress flag false.
                Assert.Null(Field(form, "_logThread"));
                Assert.False((bool)Field(form, "isInProgress"));
            }
        }
    }
}
