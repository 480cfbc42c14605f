/*
 * Launches the built TelemetryUtility executable as a child process against a local HTTP backend.
 * Each test then checks both what the backend received and what the run left in its event cache.
 * The constructor saves and deletes every file in Touched, notes each missing folder along their
 * paths, and starts the backend on a port taken from a probe listener. Dispose stops the backend,
 * deletes what the runs wrote, restores the saved bytes and removes the noted folders if they are
 * empty. Tests seed input files, call Run, then read Received and CachedEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using DorviNor;
using TelemetryServer;
using Xunit;

namespace Tests.Telemetry
{
    /// <summary>
    /// TelemetryUtility (008 over 007) run as the plug-in starts it, one process per run (its services are
    /// process-wide singletons), against the backend stand-in on a free loopback port. The run keeps its cache
    /// and Last_Posted.xml under CommonApplicationData (/usr/share under Mono, so these tests need root); the
    /// files and folders touched there are put back afterwards.
    /// </summary>
    public class TelemetryUtilityTests : IDisposable
    {
        private static readonly string EventCache = Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, @"telemetry\events.xml");
        private static readonly string LastPosted = TelemetryPathInfo.last_Event_fullpath_mainos;
        private static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "torritix", "saremediation", "settings", "sys_settings_win.xml");
        /// <summary>
        /// Every file a run or a test may write; each one is saved before a test and put back after
        /// it.
        /// </summary>
        private static readonly string[] Touched = { EventCache, LastPosted, SettingsFile, MainOSContents.LocalMultiUpdateTxt, MainOSContents.LocalUpdateFailedTxt };

        private readonly string dir = Path.Combine(Path.GetTempPath(), "t007-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Original contents keyed by path; only files that existed before the test get an entry.
        /// </summary>
        private readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();
        private readonly List<string> createdFolders = new List<string>();
        private readonly int port;
        private readonly Backend backend;

        public TelemetryUtilityTests()
        {
            Directory.CreateDirectory(dir);
            foreach (string file in Touched)
            {
                if (File.Exists(file))
                {
                    saved[file] = File.ReadAllBytes(file);
                    File.Delete(file);
                }
                // Climbs from the file's folder up to the first existing ancestor, recording each
                // missing folder; if both settings and its parent are missing, both are recorded.
                for (string folder = Path.GetDirectoryName(file); !Directory.Exists(folder); folder = Path.GetDirectoryName(folder))
                    createdFolders.Add(folder);
            }
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding port 0 lets the system choose a free port; the probe is stopped so that
            // Backend can bind the same number.
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            backend = new Backend(port);
        }

        public void Dispose()
        {
            // The backend is closed first so no late request arrives while files are being put
            // back.
            backend.Dispose();
            foreach (string file in Touched)
            {
                // Whatever the run left is deleted first, so files that did not exist before the
                // test stay absent afterwards.
                if (File.Exists(file))
                    File.Delete(file);
                if (saved.ContainsKey(file))
                    File.WriteAllBytes(file, saved[file]);
            }
            // Sorting by longest path first removes child folders before their parents; a folder
            // that is not empty is left in place.
            foreach (string folder in createdFolders.Distinct().OrderByDescending(f => f.Length))
            {
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
            Directory.Delete(dir, true);
        }

        /// <summary>Runs TelemetryUtility.exe Name 1.0 sendtimes to its end and returns how long it took.</summary>
        private TimeSpan Run(int sendtimes)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelemetryUtility.exe");
            // Under Mono the executable is started through the mono command, with its quoted path
            // as the first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "Name 1.0 " + sendtimes)
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
            };
            // These variables apply only to the child process. They point its system drive, flash
            // and log folders at the temp folder and its backend URL at the local port.
            start.EnvironmentVariables["SystemDrive"] = dir;
            start.EnvironmentVariables["STUB_SOS_FLASH_DIR"] = Path.Combine(dir, "flash");
            start.EnvironmentVariables["MBLOG_DIR"] = Path.Combine(dir, "log");
            start.EnvironmentVariables["DAWS_TEST_URL"] = "http://127.0.0.1:" + port + "/";
            var watch = Stopwatch.StartNew();
            using (Process p = Process.Start(start))
            {
                // The run gets two minutes at most, and a zero exit code is required even when the
                // backend answers with errors.
                Assert.True(p.WaitForExit(120000), "TelemetryUtility did not end");
                Assert.Equal(0, p.ExitCode);
            }
            return watch.Elapsed;
        }

        private static List<XmlNode> CachedEvents()
        {
            var doc = new XmlDocument();
            // The file must exist, because the tests expect an emptied cache to keep its root
            // element; each child of that root is one event.
            doc.LoadXml(File.ReadAllText(EventCache));
            return doc.DocumentElement.ChildNodes.Cast<XmlNode>().ToList();
        }

        private List<Dictionary<string, string>> Received()
        {
            // Copies the list under a lock on the list itself, so the assertions work on a
            // snapshot.
            lock (backend.Received)
                return backend.Received.ToList();
        }

        [Fact]
        public void Run_PostsTheChecksEvents_ButNoStatusEqualToLastPosted()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastPosted));
            // The last posted partition status is Missing, so a run with the same status should
            // post no event containing SosStatus=Missing.
            File.WriteAllText(LastPosted, "<LastStatus><Item ID=\"PartitionStatus\"><SosStatus>Missing</SosStatus>"
                + "<WreStatus>Missing</WreStatus><BIOScapable>False</BIOScapable></Item></LastStatus>");
            // As the update plug-in writes them: build and error code of the update, then the file count and list;
            // plug-in version, then the manifest URL.
            Directory.CreateDirectory(Path.GetDirectoryName(MainOSContents.LocalMultiUpdateTxt));
            File.WriteAllLines(MainOSContents.LocalMultiUpdateTxt, new[] { "B77", "0x80070005", "4", "a.exe;b.exe;c.exe;" });
            File.WriteAllLines(MainOSContents.LocalUpdateFailedTxt, new[] { "2.1.0", "https://updates.test/m.xml" });

            Run(3);

            var received = Received();
            Assert.All(received, r => Assert.StartsWith("Track=", r["additionalData1"]));
            Assert.DoesNotContain(received, r => r["additionalData1"].Contains("SosStatus=Missing"));
            // Each heartbeat's component is the text after the first Component= up to the next $;
            // exactly these five are expected, in ordinal order.
            Assert.Equal(new[] { "Agent", "BIOS", "PrisaRix", "Windows", "ePSA" },
                received.Where(r => r["eventTypeName"] == "MAILBOX_HEARTBEAT")
                    .Select(r => r["additionalData1"].Split(new[] { "Component=" }, 2, StringSplitOptions.None)[1].Split('$')[0])
                    .OrderBy(c => c, StringComparer.Ordinal));
            Assert.Contains(received, r => r["eventTypeName"] == "AgentStatus" && r["additionalData1"].StartsWith("Track=SOS_STATUS:Name-1.0$;;sos_enable=False"));
            Assert.Contains(received, r => r["eventTypeName"] == "AgentStatus" && r["additionalData1"].StartsWith("Track=MAINOS_APP:Name-1.0$;;LocalAdmCount="));
            // Traced from the seeded multi-update file: B77 becomes BuildNumber, 0x80070005
            // ErrCode, 4 DownloadCount and the fourth line DownloadList.
            Assert.Contains(received, r => r["eventTypeName"] == "ManifestRelevant" && r["additionalData1"]
                == "Track=UPDATE.TOO_MANY_ATTEMPTS:Name-1.0$;;BuildNumber=B77$;;DownloadCount=4$;;DownloadList=a.exe;b.exe;c.exe;$;;ErrCode=0x80070005$;;");
            // Built from the update-failed file: its second line becomes Manifest_URL and its
            // first line Plugin_version, the last pair in the data.
            Assert.Contains(received, r => r["eventTypeName"] == "ManifestRelevant" && r["additionalData1"].StartsWith("Track=UPDATER_MISSING_MANIFEST:Name-1.0$;;")
                && r["additionalData1"].Contains("Manifest_URL=https://updates.test/m.xml$;;") && r["additionalData1"].EndsWith("Plugin_version=2.1.0$;;"));
            // Both input files are removed once their events are posted, and the cache is left
            // empty.
            Assert.False(File.Exists(MainOSContents.LocalMultiUpdateTxt));
            Assert.False(File.Exists(MainOSContents.LocalUpdateFailedTxt));
            Assert.Empty(CachedEvents());
        }

        [Fact]
        public void Run_KeepsWhatTheBackendFailed_SendtimesEndsIt_AndTheNextRunSendsIt()
        {
            // Every post gets a server error, so the events should stay in the cache.
            backend.Status = 500;
            // Without the limit the failing run would retry for its 50 sends, several minutes.
            Assert.True(Run(1) < TimeSpan.FromSeconds(60));
            // Posts were still attempted before the run gave up.
            Assert.NotEmpty(Received());
            // Date plus data identifies the same event across the two runs.
            List<string> kept = CachedEvents().Select(e => e["eventDatetime"].InnerText + e["additionalData1"].InnerText).ToList();
            Assert.NotEmpty(kept);

            // A refusing backend (4xx) drops each event once it is sent.
            backend.Status = 400;
            // Cleared so that the second run's posts are compared on their own.
            backend.Received.Clear();
            Run(0);
            var sent = Received().Select(r => r["eventDatetime"] + r["additionalData1"]).ToList();
            // Every kept event must be among those sent; extra sends are allowed.
            Assert.Empty(kept.Except(sent));
            // After 400 answers, nothing is left in the cache.
            Assert.Empty(CachedEvents());
        }

        [Fact]
        public void Run_WithTelemetryDisabled_DeletesTheCacheAndSendsNothing()
        {
            // Signed settings that disable telemetry on any platform.
            TestSigning.SignManifest("<settings><platform name='any'><setting name='telemetry.disabled'>true</setting></platform></settings>", SettingsFile);
            Directory.CreateDirectory(Path.GetDirectoryName(EventCache));
            // One old event is put in the cache, so the test can see it deleted rather than simply
            // never written.
            File.WriteAllText(EventCache, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Telemetry><Event><eventTypeName>AgentStatus</eventTypeName>"
                + "<eventDatetime>2024-01-01 10:00:00.000</eventDatetime><additionalData1>Track=MAINOS_APP:Old-1$;;</additionalData1></Event></Telemetry>");

            Run(3);

            Assert.False(File.Exists(EventCache));
            Assert.Empty(Received());
        }
    }
}
