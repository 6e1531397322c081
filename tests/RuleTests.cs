/*
 * Exercises the rules behind the plugin's jobs, one behaviour per test, against settings given to
 * Plugin as INI text. Sessions are opened with Plugin.Logon, while events, session notifications
 * and broker commands are pushed in directly. Each test builds its Plugin in a using block so its
 * settings and directory last only for that test, and each test uses its own session numbers and
 * matching SID suffixes so sessions never collide. Results are read back through Plugin.Find,
 * Plugin.Call and WmiClient. Tests that depend on background work wait with Plugin.Until or
 * Thread.Sleep before asserting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using System.Threading;
using Obrotro.Cds.CommandQueueInterface;
using Xunit;

namespace Obrotro.UPM.Wmi.Tests
{
    /// <summary>The rules that the jobs rest on, one path a test.</summary>
    public class RuleTests
    {
        [Fact]
        public void LazyRefresherDoesNotRefreshAgainInsideTheInterval()
        {
            int refreshes = 0;
            // The callback counts each attempt and reports success, so the first Refresh runs it
            // (1 > 0 is true) and the second, inside the interval of 60, is expected not to run
            // it, leaving 1.
            var refresher = new LazyRefresher(60, () => ++refreshes > 0);

            refresher.Refresh();
            refresher.Refresh();

            Assert.Equal(1, refreshes);
        }

        [Fact]
        public void LazyRefresherRetriesAFailedRefreshOnTheNextCall()
        {
            int refreshes = 0;
            // Here the first attempt fails (1 > 1 is false) and the second succeeds (2 > 1), so a
            // failure must not start the interval; the third call then falls inside the interval
            // after that success, and the count stops at 2.
            var refresher = new LazyRefresher(60, () => ++refreshes > 1);

            refresher.Refresh();
            refresher.Refresh();
            refresher.Refresh();

            Assert.Equal(2, refreshes);
        }

        [Fact]
        public void ConfigurationKeepsTheLastGoodSettingsWhenTheServiceFails()
        {
            using (var plugin = new Plugin("[General Settings]\nPSEnabled=1\n[Session 201]\nUserSid=S-1-5-21-9-9-9-201\n"))
            {
                Guid session = Plugin.Logon(201, "S-1-5-21-9-9-9-201");
                // The first read takes its value from the INI given to the constructor.
                Assert.Equal("1", Plugin.Call("Configuration", session, "GetEffectiveConfiguration", "General Settings", "PSEnabled"));

                plugin.WriteIni("[General Settings]\nPSEnabled=0\n");     // the session is unknown now: status 87
                Thread.Sleep(TimeSpan.FromSeconds(31));

                // The INI now says 0 and no longer lists session 201, yet the read is expected to
                // still give 1, the value from the last settings read successfully.
                Assert.Equal("1", Plugin.Call("Configuration", session, "GetEffectiveConfiguration", "General Settings", "PSEnabled"));
            }
        }

        /// <summary>
        /// Each row uses its number both as the session number and as the SID suffix; the rows
        /// expect ServiceActive=0 to clear every bit even with PSEnabled=1, a container list of *
        /// alone to give only ContainerBased while a named folder adds FileBased, AutoExtend to add
        /// DiskCompactionAndExtend, and even an empty OneDrive entry to count as FileBased.
        /// </summary>
        [Theory]
        [InlineData(210, "ServiceActive=0\nPSEnabled=1\n", UpmFeatures.None)]
        [InlineData(211, "ServiceActive=1\n[ProfileContainerList]\nProfileContainerList0=*\n", UpmFeatures.ContainerBased)]
        [InlineData(212, "ServiceActive=1\n[ProfileContainerList]\nProfileContainerList0=Desktop\n", UpmFeatures.ContainerBased | UpmFeatures.FileBased)]
        [InlineData(213, "ServiceActive=1\nEnableVHDCompact=1\n", UpmFeatures.FileBased)]
        [InlineData(214, "ServiceActive=1\nEnableVHDCompact=1\nAutoExtend=1\n", UpmFeatures.FileBased | UpmFeatures.DiskCompactionAndExtend)]
        [InlineData(215, "ServiceActive=1\n[OneDriveContainer]\nOneDriveContainer0=\n", UpmFeatures.FileBased)]
        [InlineData(216, "ServiceActive=1\n[SharedStoreFileInclusionList]\nSharedStoreFileInclusionList0=*.pst\n", UpmFeatures.FileBased | UpmFeatures.SharedStoreFileInclusionList)]
        public void TelemetryBitmapFollowsTheFeatureRules(uint number, string settings, UpmFeatures expected)
        {
            string sid = "S-1-5-21-9-9-9-" + number;
            using (new Plugin($"[General Settings]\n{settings}[Session {number}]\nUserSid={sid}\n"))
            {
                Plugin.Logon(number, sid);

                // The expected flags are combined with | and then cast to int, so they can be
                // compared with the bitmap as a whole number.
                Assert.Equal((int)expected, Plugin.TelemetryBitmap(number));
            }
        }

        [Fact]
        public void HealthCheckMarksAnUnreachableStoreAndKeepsAnUnknownFolderName()
        {
            // The store points at a missing folder that the test never creates, while the
            // Redirected Scans entry names the test directory itself.
            const string ini = "[Session 220]\nUserSid=S-1-5-21-9-9-9-220\nUserStore=$DIR/missing\nRedirected Scans=$DIR\n";
            using (var plugin = new Plugin(ini))
            {
                Guid session = Plugin.Logon(220, "S-1-5-21-9-9-9-220");

                Plugin.Call("Session", session, "RunHealthCheck");

                // The empty folder name selects the session-level entry, which is expected to hold
                // the all-ones latency for the store that can't be reached.
                Assert.Equal(0xFFFFFFFFU, Plugin.Find("Diagnostics", session, "")["NetworkLatency"]);
                IDictionary<string, object> scans = Plugin.Find("Diagnostics", session, "Scans");
                // The Scans entry is still reported although no folder GUID is known for that
                // name, and its latency is expected to be 1.
                Assert.Null(scans["FolderGuid"]);
                Assert.Equal(1U, scans["NetworkLatency"]);
            }
        }

        [Fact]
        public void LogoffTimingsWithoutCpsStartRegistryProcessingAtLogoffStart()
        {
            // No CPS time is given, and LogoffRegistryCompleted is 3 more than LogoffStarted
            // (1800000003 − 1800000000), which is why registry processing is expected to last
            // three seconds from the logoff start.
            const string ini = "[Session 230]\nUserSid=S-1-5-21-9-9-9-230\nLogoffStarted=1800000000\nLogoffRegistryCompleted=1800000003\nLogoffCompleted=1800000004\n";
            using (new Plugin(ini))
            {
                Guid session = Plugin.Logon(230, "S-1-5-21-9-9-9-230");
                SessionNotifications.DeliverPreLogoff(session);

                DateTime start = new DateTime(2027, 1, 15, 8, 0, 0);
                // Waiting until LogoffComplete is set means the other times are read only after
                // the logoff values have been filled in.
                Plugin.Until(() => (DateTime)Plugin.Find("LogoffTimings", session)["LogoffComplete"] != DateTime.MinValue, 8);
                IDictionary<string, object> timings = Plugin.Find("LogoffTimings", session);
                // With no CPS time, CPSProcessingStart stays at MinValue and registry processing
                // is expected to start at the logoff start.
                Assert.Equal(DateTime.MinValue, timings["CPSProcessingStart"]);
                Assert.Equal(start, timings["RegistryProcessingStart"]);
                Assert.Equal(start.AddSeconds(3), timings["RegistryProcessingComplete"]);
            }
        }

        [Fact]
        public void LogoffTimingsStopPollingWhenTheServiceNoLongerKnowsTheSession()
        {
            using (var plugin = new Plugin(""))
            {
                Guid session = Plugin.Logon(231, "S-1-5-21-9-9-9-231");
                SessionNotifications.DeliverPreLogoff(session);
                Thread.Sleep(6000);     // the first poll answers 87

                // These timings arrive only after the failed poll, and LogoffStart staying
                // MinValue below shows they are never picked up.
                plugin.WriteIni("[Session 231]\nUserSid=S-1-5-21-9-9-9-231\nLogoffStarted=1800000000\nLogoffCompleted=1800000004\n");
                Thread.Sleep(6000);

                Assert.Equal(DateTime.MinValue, Plugin.Find("LogoffTimings", session)["LogoffStart"]);
            }
        }

        [Fact]
        public void RepeatedEventFillsOneTimingsObjectAndANewTimeStartsAnother()
        {
            const string sid = "S-1-5-21-9-9-9-240";
            using (var plugin = new Plugin(""))
            {
                Guid first = Plugin.Logon(240, sid);
                DateTime firstLoad = DateTime.UtcNow;
                // Both events carry the same time, so the repeat is expected to fill the same
                // timings object rather than start another.
                plugin.ProfileEvent(1, firstLoad, sid);
                plugin.ProfileEvent(1, firstLoad, sid);
                Plugin.Until(() => (DateTime)Plugin.Find("LogonTimings", first)["ProfileLoadStart"] == firstLoad);
                Thread.Sleep(500);

                // A later time counts as a new load: the session logged on afterwards (241) is
                // expected to get this time, while the first session keeps its own.
                DateTime secondLoad = firstLoad.AddSeconds(1);
                plugin.ProfileEvent(1, secondLoad, sid);
                Thread.Sleep(1000);
                Guid second = Plugin.Logon(241, sid);

                Assert.Equal(firstLoad, Plugin.Find("LogonTimings", first)["ProfileLoadStart"]);
                Assert.Equal(secondLoad, Plugin.Find("LogonTimings", second)["ProfileLoadStart"]);
            }
        }

        [Fact]
        public void DesktopReadyGoesToTheSessionWithItsNumber()
        {
            using (var plugin = new Plugin(""))
            {
                Guid other = Plugin.Logon(250, "S-1-5-21-9-9-9-250");
                Guid session = Plugin.Logon(251, "S-1-5-21-9-9-9-251");

                DateTime ready = DateTime.UtcNow;
                // Only session 251 is expected to receive DesktopReady, set one second after the
                // event time, while session 250 keeps MinValue.
                plugin.Event("Application", 1000, ready, Plugin.UpmProvider, data: "<Binary>FB000000</Binary>");

                Plugin.Until(() => (DateTime)Plugin.Find("LogonTimings", session)["DesktopReady"] == ready.AddSeconds(1));
                Assert.Equal(DateTime.MinValue, Plugin.Find("LogonTimings", other)["DesktopReady"]);
            }
        }

        [Fact]
        public void NextLogoffOfTheSameUserRemovesTheLoggedOffSession()
        {
            const string sid = "S-1-5-21-9-9-9-260";
            using (new Plugin(""))
            {
                Guid first = Plugin.Logon(260, sid);
                SessionNotifications.DeliverPreLogoff(first);
                SessionNotifications.DeliverTerminate(first);
                Guid second = Plugin.Logon(261, sid);
                // After pre-logoff and terminate, the first session is still listed while the same
                // user logs on again.
                Assert.NotNull(Plugin.Find("Session", first));

                // The same user's next pre-logoff is expected to remove the logged-off session and
                // its logoff timings, but keep the new session.
                SessionNotifications.DeliverPreLogoff(second);

                Assert.Null(Plugin.Find("Session", first));
                Assert.Null(Plugin.Find("LogoffTimings", first));
                Assert.NotNull(Plugin.Find("Session", second));
            }
        }

        [Fact]
        public void ResetPayloadSplitsAtTheFirstCommaOnly()
        {
            using (var plugin = new Plugin("[Session 270]\nUserSid=S-1-5-21-9-9-9-270\nUserStore=$DIR/store\n"))
            {
                Directory.CreateDirectory(Path.Combine(plugin.Dir, "store"));

                // The payload is the SID, a comma, then a backup path that itself contains a
                // comma; splitting only at the first comma keeps "back,up" whole, and the
                // lowercase command name is still expected to start the reset.
                CommandQueue.DeliverMessageFromBroker(new PluginCommandQueueMessage { CommandName = "resetupmprofile", PayLoad = $"S-1-5-21-9-9-9-270,{plugin.Dir}/back,up" });

                Plugin.Until(() => Directory.Exists(Path.Combine(plugin.Dir, "back,up")));
            }
        }

        [Fact]
        public void UnknownBrokerCommandStartsNothing()
        {
            using (var plugin = new Plugin("[Session 271]\nUserSid=S-1-5-21-9-9-9-271\nUserStore=$DIR/store\n"))
            {
                Directory.CreateDirectory(Path.Combine(plugin.Dir, "store"));
                int tasks = WmiClient.Query("Task").Count;

                // ResetProfile is not a recognised command, so the task count and the store are
                // expected to stay unchanged; the short sleep gives any started work time to show.
                CommandQueue.DeliverMessageFromBroker(new PluginCommandQueueMessage { CommandName = "ResetProfile", PayLoad = "S-1-5-21-9-9-9-271" });

                Thread.Sleep(200);
                Assert.Equal(tasks, WmiClient.Query("Task").Count);
                Assert.True(Directory.Exists(Path.Combine(plugin.Dir, "store")));
            }
        }

        [Fact]
        public void CancelThatTheServiceRefusesKeepsTheTaskListed()
        {
            using (var plugin = new Plugin("[Session 280]\nUserSid=S-1-5-21-9-9-9-280\nUserStore=$DIR/store\n"))
            {
                Directory.CreateDirectory(Path.Combine(plugin.Dir, "store"));
                CommandQueue.DeliverMessageFromBroker(new PluginCommandQueueMessage { CommandName = "ResetUpmProfile", PayLoad = $"S-1-5-21-9-9-9-280,{plugin.Dir}/old" });
                // The backup folder appearing shows the reset has run; the extra sleep lets it end
                // before its id is taken from the last listed task.
                Plugin.Until(() => Directory.Exists(Path.Combine(plugin.Dir, "old")));
                Thread.Sleep(100);
                string taskId = WmiClient.Query("Task").Last()["TaskId"].ToString();

                WmiClient.Invoke("Task", new Dictionary<string, string> { { "TaskId", taskId } }, "Cancel");    // it has ended: refused

                // A Cancel that the service refuses must leave the task in the list.
                Assert.Contains(WmiClient.Query("Task"), t => t["TaskId"].ToString() == taskId);
            }
        }
    }
}
