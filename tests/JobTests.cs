/*
 * xUnit tests that drive the plug-in through the Plugin harness in the way the agent would. Each
 * test starts a Plugin over its own INI text, then does what the agent does: it writes registry
 * entries and sends session notifications, drops event files into log folders and delivers broker
 * commands. It then checks what the plug-in publishes by querying and invoking WMI classes through
 * WmiClient. Where the plug-in works in the background, the checks poll with Plugin.Until rather
 * than reading the result at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Management.Instrumentation;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Cds.CommandQueueInterface;
using Xunit;

namespace Obrotro.UPM.Wmi.Tests
{
    /// <summary>One test a job of the plan, each through the plug-in as the agent starts it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The seven class names the plug-in must register while running; the start/stop test
        /// queries each one, and the installer test compares them with the .mof file names written
        /// to the repository.
        /// </summary>
        private static readonly string[] WmiClasses = { "Session", "LogonTimings", "LogoffTimings", "Configuration", "Diagnostics", "Product", "Task" };

        [Fact]
        public void StartAndStopRegisterAndUnregisterEverything()
        {
            Guid whileStopped;
            // A query on a class that is not registered throws ArgumentException, so getting
            // through this loop proves that all seven classes are registered while the plug-in
            // runs.
            using (new Plugin("[Session 101]\nUserSid=S-1-5-21-9-9-9-101\n"))
            {
                foreach (string wmiClass in WmiClasses)
                    WmiClient.Query(wmiClass);
            }

            // After Dispose stops the plug-in, every class must be unregistered again, so every
            // query throws.
            foreach (string wmiClass in WmiClasses)
                Assert.Throws<ArgumentException>(() => WmiClient.Query(wmiClass));
            // This logon is delivered while no plug-in is running; the second start, with the same
            // INI, must not publish a Session for it.
            whileStopped = Plugin.Logon(101, "S-1-5-21-9-9-9-101");

            using (new Plugin("[Session 101]\nUserSid=S-1-5-21-9-9-9-101\n"))
                Assert.Null(Plugin.Find("Session", whileStopped));
        }

        [Fact]
        public void LogonPublishesSessionWithItsTimingsAndConfiguration()
        {
            // ProfileType comes from the INI and is read back as a ushort; ProfileProvider is not
            // in the INI, yet the test expects it to be published as 1.
            using (new Plugin("[Session 102]\nUserSid=S-1-5-21-9-9-9-102\nProfileType=3\n"))
            {
                Guid session = Plugin.Logon(102, "S-1-5-21-9-9-9-102");

                IDictionary<string, object> published = Plugin.Find("Session", session);
                Assert.Equal((ushort)3, published["ProfileType"]);
                Assert.Equal((ushort)1, published["ProfileProvider"]);
                Assert.NotNull(Plugin.Find("LogonTimings", session));
                Assert.NotNull(Plugin.Find("Configuration", session));
            }
        }

        [Fact]
        public void LogonWritesTheTelemetryFeatureBitmap()
        {
            // Service and personalization are enabled and folder redirection is off, so the
            // expected bitmap holds FileBased and PSEnabled but no redirection flag.
            const string ini = "[General Settings]\nServiceActive=1\nPSEnabled=1\nDirRedirectEnabled=0\n" +
                "[Session 103]\nUserSid=S-1-5-21-9-9-9-103\n";
            using (new Plugin(ini))
            {
                Plugin.Logon(103, "S-1-5-21-9-9-9-103");

                Assert.Equal((int)(UpmFeatures.FileBased | UpmFeatures.PSEnabled), Plugin.TelemetryBitmap(103));
            }
        }

        [Fact]
        public void EventsFillLogonTimingsFromTheBacklogAndLive()
        {
            using (var plugin = new Plugin("[Session 104]\nUserSid=S-1-5-20\n"))
            {
                Guid session = Guid.NewGuid();
                // PrepareSession and the profile-load event both come before the logon, so the
                // load start can only reach the timings from the backlog read at logon; LogonAs
                // reuses the same GUID.
                SessionNotifications.DeliverPrepareSession(session);
                DateTime loadStart = DateTime.UtcNow;
                plugin.ProfileEvent(1, loadStart, "S-1-5-20");
                session = Plugin.LogonAs(session, 104, "S-1-5-20");

                DateTime policyStart = DateTime.UtcNow;
                // The group policy event names its user by account name rather than SID, and it is
                // matched to this session's SID S-1-5-20.
                plugin.Event(Plugin.GroupPolicyLog, 4001, policyStart, "Microsoft-Windows-GroupPolicy",
                    data: @"<Data Name='PrincipalSamName'>NT AUTHORITY\NETWORK SERVICE</Data>");
                plugin.Event("Application", 1000, policyStart, Plugin.UpmProvider, data: "<Binary>68000000</Binary>");
                // The timestamp text is month-day-year with a two-digit year, and its fraction
                // .1234 s becomes 123 ms plus 4000 ticks (0.4 ms at 100 ns per tick), as the
                // assertion below spells out.
                plugin.Event("Application", 1001, policyStart, Plugin.UpmProvider, data: "<Data>S-1-5-20</Data><Data>12-14-26 06:00:01.1234</Data>");

                // The backlog is read at logon only when no other logon is still being watched;
                // otherwise the watchers take every event, each at its own log's next poll.
                string[] filled = { "ProfileLoadStart", "GroupPolicyStart", "DesktopReady", "UserInitStart" };
                // DateTime.MinValue marks a timing that is not filled yet, so the test waits until
                // all four are set.
                Plugin.Until(() => filled.All(f => (DateTime)Plugin.Find("LogonTimings", session)[f] != DateTime.MinValue));
                IDictionary<string, object> timings = Plugin.Find("LogonTimings", session);
                Assert.Equal(loadStart, timings["ProfileLoadStart"]);
                Assert.Equal(policyStart, timings["GroupPolicyStart"]);
                // The test expects DesktopReady one second after the UPM event 1000 that was
                // written at policyStart.
                Assert.Equal(policyStart.AddSeconds(1), timings["DesktopReady"]);
                Assert.Equal(new DateTime(2026, 12, 14, 6, 0, 1, 123).AddTicks(4000), timings["UserInitStart"]);

                // Policy applied outside a logon starts no timings that the user's next logon takes.
                plugin.Event(Plugin.GroupPolicyLog, 4001, DateTime.UtcNow, "Microsoft-Windows-GroupPolicy",
                    data: @"<Data Name='PrincipalSamName'>NT AUTHORITY\LOCAL SERVICE</Data>");
                // This gives the watchers time to handle the LOCAL SERVICE policy event before
                // session 114 logs on as S-1-5-19; that session's GroupPolicyStart must still be
                // empty.
                Thread.Sleep(1000);
                Assert.Equal(DateTime.MinValue, Plugin.Find("LogonTimings", Plugin.Logon(114, "S-1-5-19"))["GroupPolicyStart"]);
            }
        }

        [Fact]
        public void PreLogoffPollsTheServiceForLogoffTimings()
        {
            // The INI logoff values are in seconds, and the assertions map them to offsets from
            // start: +0 is LogoffStart and CPSProcessingStart, +2 is CPS completion and registry
            // start, +5 is filesystem start, +9 is filesystem completion and +10 is
            // LogoffComplete.
            const string ini = "[Session 105]\nUserSid=S-1-5-21-9-9-9-105\nLogoffStarted=1800000000\n" +
                "LogoffCpsCompleted=1800000002\nLogoffRegistryCompleted=1800000005\nLogoffFilesyncCompleted=1800000009\nLogoffCompleted=1800000010\n";
            using (new Plugin(ini))
            {
                Guid session = Plugin.Logon(105, "S-1-5-21-9-9-9-105");
                SessionNotifications.DeliverPreLogoff(session);

                DateTime start = new DateTime(2027, 1, 15, 8, 0, 0, DateTimeKind.Utc);
                // The test waits up to 8 seconds instead of the default 5, because the timings
                // only appear once the plug-in has polled the service after PreLogoff.
                Plugin.Until(() => (DateTime)Plugin.Find("LogoffTimings", session)["LogoffComplete"] == start.AddSeconds(10), 8);
                IDictionary<string, object> timings = Plugin.Find("LogoffTimings", session);
                Assert.Equal(start, timings["LogoffStart"]);
                Assert.Equal(start, timings["CPSProcessingStart"]);
                Assert.Equal(start.AddSeconds(2), timings["CPSProcessingComplete"]);
                Assert.Equal(start.AddSeconds(2), timings["RegistryProcessingStart"]);
                Assert.Equal(start.AddSeconds(5), timings["FilesystemProcessingStart"]);
                Assert.Equal(start.AddSeconds(9), timings["FilesystemProcessingComplete"]);
            }
        }

        [Fact]
        public void LogoffCompleteDropsTheSessionsDataButKeepsTheSession()
        {
            // The user store folder must exist before RunHealthCheck, which is what creates the
            // Diagnostics instance checked below.
            using (var plugin = new Plugin("[Session 106]\nUserSid=S-1-5-21-9-9-9-106\nUserStore=$DIR/store\n"))
            {
                Directory.CreateDirectory(Path.Combine(plugin.Dir, "store"));
                Guid session = Plugin.Logon(106, "S-1-5-21-9-9-9-106");
                Plugin.Call("Session", session, "RunHealthCheck");
                Assert.NotNull(Plugin.Find("Diagnostics", session));

                SessionNotifications.DeliverPreLogoff(session);
                SessionNotifications.DeliverTerminate(session);

                // These checks run right after Terminate with no Until, so they expect the
                // session's data to be dropped by the time the notification returns, while the
                // Session instance itself stays.
                Assert.NotNull(Plugin.Find("Session", session));
                Assert.Null(Plugin.Find("LogonTimings", session));
                Assert.Null(Plugin.Find("Configuration", session));
                Assert.Null(Plugin.Find("Diagnostics", session));
            }
        }

        [Fact]
        public void HealthCheckFillsProfileFiguresAndDiagnostics()
        {
            const string ini = "[Session 107]\nUserSid=S-1-5-21-9-9-9-107\nProfileType=0\nUserStore=$DIR/store\n" +
                "PendingArea=$DIR/pending\nRedirected Personal=$DIR/docs\n";
            using (var plugin = new Plugin(ini))
            {
                // The store holds a/one (5 bytes) and a/b/two (3 bytes), which gives a size of 8,
                // a file count of 2 and 2 folders (a and a/b); the pending area is never created,
                // so its count is 0.
                Directory.CreateDirectory(Path.Combine(plugin.Dir, "store", "a", "b"));
                File.WriteAllText(Path.Combine(plugin.Dir, "store", "a", "one"), "12345");
                File.WriteAllText(Path.Combine(plugin.Dir, "store", "a", "b", "two"), "123");
                Directory.CreateDirectory(Path.Combine(plugin.Dir, "docs"));
                Guid session = Plugin.Logon(107, "S-1-5-21-9-9-9-107");

                Plugin.Call("Session", session, "RunHealthCheck");

                IDictionary<string, object> published = Plugin.Find("Session", session);
                Assert.Equal(8UL, published["ProfileSize"]);
                Assert.Equal(2U, published["ProfileFileCount"]);
                Assert.Equal(2U, published["ProfileFolderCount"]);
                Assert.Equal(0U, published["PendingAreaFileCount"]);
                // The Diagnostics entry whose FolderName is empty describes the user store; the
                // "Documents" entry comes from the Redirected Personal setting.
                IDictionary<string, object> store = Plugin.Find("Diagnostics", session, "");
                Assert.Equal(Path.Combine(plugin.Dir, "store"), store["SmbPath"]);
                Assert.Equal(1U, store["NetworkLatency"]);
                Assert.True((ulong)store["DiskQuota"] > 0);
                IDictionary<string, object> documents = Plugin.Find("Diagnostics", session, "Documents");
                Assert.Equal("{FDD39AD0-238F-46AF-ADB4-6C85480369C7}", documents["FolderGuid"]);
                Assert.Equal(Path.Combine(plugin.Dir, "docs"), documents["SmbPath"]);
            }
        }

        [Fact]
        public void ConfigurationGivesMachineSettingsAndSessionOverrides()
        {
            // [Session 108:General Settings] overrides only PathToUserStore for session 108;
            // ExcludedGroups falls through to the machine value.
            const string ini = "[General Settings]\nPathToUserStore=machine\nExcludedGroups=none\n" +
                "[Session 108]\nUserSid=S-1-5-21-9-9-9-108\n[Session 108:General Settings]\nPathToUserStore=session\n";
            using (new Plugin(ini))
            {
                Guid session = Plugin.Logon(108, "S-1-5-21-9-9-9-108");

                // GetConfiguration is called with null keys, which works only because WmiClient
                // runs a static task on the class without binding an instance; it returns the
                // machine value even though session 108 overrides it.
                Assert.Equal("machine", WmiClient.Invoke("Configuration", null, "GetConfiguration", "General Settings", "PathToUserStore"));
                Assert.Equal("session", Plugin.Call("Configuration", session, "GetEffectiveConfiguration", "General Settings", "PathToUserStore"));
                Assert.Equal("none", Plugin.Call("Configuration", session, "GetEffectiveConfiguration", "General Settings", "ExcludedGroups"));
                // A setting found in neither section gives null, not an exception.
                Assert.Null(Plugin.Call("Configuration", session, "GetEffectiveConfiguration", "General Settings", "Missing"));
            }
        }

        [Fact]
        public void ProductGivesVersionAndEnabled()
        {
            using (new Plugin("[General Settings]\nServiceActive=1\n"))
            {
                // Product is a singleton, so Query gives exactly one instance; Enabled follows
                // ServiceActive=1.
                IDictionary<string, object> product = WmiClient.Query("Product").Single();
                Assert.Equal(typeof(UpmCom.UpmIdlClass).Assembly.GetName().Version.ToString(), product["Version"]);
                Assert.Equal(true, product["Enabled"]);
            }
        }

        [Fact]
        public void BrokerResetsMoveTheProfileAndPublishATask()
        {
            const string ini = "[Session 110]\nUserSid=S-1-5-21-9-9-9-110\nUserStore=$DIR/store\nRoamingProfile=$DIR/roaming\n";
            using (var plugin = new Plugin(ini))
            {
                Directory.CreateDirectory(Path.Combine(plugin.Dir, "store"));
                Directory.CreateDirectory(Path.Combine(plugin.Dir, "roaming"));
                int before = WmiClient.Query("Task").Count;

                // A ResetUpmProfile payload is the SID, a comma and a backup path, and the store
                // moves there; a ResetRoamingProfile payload is the SID alone, and the roaming
                // folder is removed.
                CommandQueue.DeliverMessageFromBroker(new PluginCommandQueueMessage { CommandName = "ResetUpmProfile", PayLoad = "S-1-5-21-9-9-9-110," + plugin.Dir + "/upm-backup" });
                CommandQueue.DeliverMessageFromBroker(new PluginCommandQueueMessage { CommandName = "ResetRoamingProfile", PayLoad = "S-1-5-21-9-9-9-110" });

                // The commands are carried out in the background, so the test polls for the moved
                // and removed folders before it counts the two new Task instances.
                Plugin.Until(() => Directory.Exists(Path.Combine(plugin.Dir, "upm-backup")) && !Directory.Exists(Path.Combine(plugin.Dir, "roaming")));
                Assert.False(Directory.Exists(Path.Combine(plugin.Dir, "store")));
                Assert.Equal(before + 2, WmiClient.Query("Task").Count);
            }
        }

        [Fact]
        public void TaskReportsItsResultAndCanBeCancelled()
        {
            const string ini = "[Session 111]\nUserSid=S-1-5-21-9-9-9-111\nUserStore=$DIR/store\n";
            using (var plugin = new Plugin(ini))
            {
                // The service's task IDs are 32-bit: this test's go past 65535.
                FieldInfo lastTaskId = typeof(UpmCom.UpmIdlClass).GetField("lastTaskId", BindingFlags.NonPublic | BindingFlags.Static);
                // Math.Max only ever raises the counter, so an ID already above 65535 from an
                // earlier test is not reused.
                lastTaskId.SetValue(null, Math.Max(65535u, (uint)lastTaskId.GetValue(null)));
                string store = Path.Combine(plugin.Dir, "store");
                Directory.CreateDirectory(store);
                CommandQueue.DeliverMessageFromBroker(new PluginCommandQueueMessage { CommandName = "ResetUpmProfile", PayLoad = "S-1-5-21-9-9-9-111," + store + "-old" });
                Plugin.Until(() => Directory.Exists(store + "-old"));
                // The test takes the last queried Task as the one it just started; its Result is
                // the string "0", not a number.
                IDictionary<string, object> done = WmiClient.Query("Task").Last();
                Assert.Equal(true, done["IsComplete"]);
                Assert.Equal("0", done["Result"]);

                Directory.CreateDirectory(store);
                // 5000 files make the second reset slow enough that it can still be cancelled
                // while running; this payload has no backup path.
                for (int i = 0; i < 5000; ++i)
                    File.WriteAllText(Path.Combine(store, i.ToString()), "");
                CommandQueue.DeliverMessageFromBroker(new PluginCommandQueueMessage { CommandName = "ResetUpmProfile", PayLoad = "S-1-5-21-9-9-9-111" });
                // The TaskId is read right after delivery without waiting, so the test expects the
                // Task to be published as soon as the command arrives.
                string running = WmiClient.Query("Task").Last()["TaskId"].ToString();
                WmiClient.Invoke("Task", new Dictionary<string, string> { { "TaskId", running } }, "Cancel");

                // A cancelled task leaves the Task list at once; the folder still existing after
                // 200 ms shows that the reset stopped.
                Assert.DoesNotContain(WmiClient.Query("Task"), t => t["TaskId"].ToString() == running);
                Thread.Sleep(200);
                Assert.True(Directory.Exists(store));
            }
        }

        [Fact]
        public void InstallUtilWritesTheSchemaOfTheSevenClasses()
        {
            // The repository folder is unique for each run, because installutil writes one .mof
            // file per entity type into the folder named by WMI_REPOSITORY.
            string repository = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe Obrotro.UPM.Wmi.dll")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
            };
            start.EnvironmentVariables["WMI_REPOSITORY"] = repository;
            using (Process installutil = Process.Start(start))
                installutil.WaitForExit();

            // GetFiles gives no fixed order, so both sides are sorted; if installutil failed to
            // create the folder, GetFiles throws and the test fails here.
            Assert.Equal(WmiClasses.OrderBy(c => c), Directory.GetFiles(repository).Select(Path.GetFileNameWithoutExtension).OrderBy(c => c));
            string session = File.ReadAllText(Path.Combine(repository, "Session.mof"));
            // The schema writes type names as Type.Name gives them, so string and void appear as
            // String and Void.
            Assert.Contains("[key] String SessionId;", session);
            Assert.Contains("[implemented] Void RunHealthCheck();", session);
            Directory.Delete(repository, true);
        }
    }
}
