/*
 * A harness that starts the plug-in for one test over its own temporary folder. The constructor
 * writes the INI, with $DIR replaced by that folder, points UPM_SERVICE_INI and EVENTLOG_DIR
 * there, then creates and starts the plug-in; Dispose stops it and deletes the folder. Static
 * helpers play the agent's part, writing session registry values before each notification, and
 * wrap WmiClient so an instance can be found or a task invoked by its session GUID. Event writes
 * event-log XML files for the plug-in's watchers, and Until polls a condition with a deadline,
 * then asserts it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Cds.CommandQueueInterface;
using Obrotro.UPM.Wmi;
using Xunit;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.UPM.Wmi.Tests
{
    /// <summary>
    /// The plug-in started as the agent starts it, over an INI file and an event-log folder of the
    /// test's own ("$DIR" in the INI text stands for the test's folder).
    /// </summary>
    sealed class Plugin : IDisposable
    {
        public const string GroupPolicyLog = "Microsoft-Windows-GroupPolicy%4Operational";
        public const string UserProfileLog = "Microsoft-Windows-User Profile Service%4Operational";
        public const string UpmProvider = "Obrotro Profile Management";

        private readonly VdaPlugin plugin;

        public Plugin(string ini)
        {
            Dir = Path.Combine(Path.GetTempPath(), "upmwmi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            WriteIni(ini);
            // These variables are set before the plug-in is created and started, so it sees this
            // test's INI and event folder.
            Environment.SetEnvironmentVariable("UPM_SERVICE_INI", Path.Combine(Dir, "upm.ini"));
            Environment.SetEnvironmentVariable("EVENTLOG_DIR", Path.Combine(Dir, "events"));
            plugin = new VdaPlugin();
            plugin.StartPlugin();
        }

        public string Dir { get; }

        public void WriteIni(string ini) => File.WriteAllText(Path.Combine(Dir, "upm.ini"), ini.Replace("$DIR", Dir));

        /// <summary>Writes what the agent writes for a new session, then tells the plug-in.</summary>
        public static Guid Logon(uint number, string sid) => LogonAs(Guid.NewGuid(), number, sid);

        public static Guid LogonAs(Guid session, uint number, string sid)
        {
            // CtxSessions maps "{GUID}" to the session number as a DWORD, and the number's
            // Connection key holds the user's SID.
            using (RegistryKey sessions = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\ICA\Session"))
            {
                using (RegistryKey ctxSessions = sessions.CreateSubKey("CtxSessions"))
                    ctxSessions.SetValue("{" + session + "}", (int)number, RegistryValueKind.DWord);
                using (RegistryKey connection = sessions.CreateSubKey(number + @"\Connection"))
                    connection.SetValue("UserSid", sid);
                using (RegistryKey telemetry = sessions.CreateSubKey(number + @"\Telemetry"))
                    telemetry.DeleteValue("CPM_feature", false);
            }
            // The notification comes only after the registry values are written.
            SessionNotifications.DeliverLogon(session);
            return session;
        }

        /// <summary>The CPM_feature value that the plug-in writes for a session.</summary>
        public static int TelemetryBitmap(uint number)
        {
            object bitmap = null;
            // The assignment inside the condition keeps the last value read, so once Until passes,
            // bitmap holds the non-null DWORD.
            Until(() => (bitmap = Registry.LocalMachine.OpenSubKey($@"Software\Obrotro\ICA\Session\{number}\Telemetry").GetValue("CPM_feature")) != null);
            return (int)bitmap;
        }

        /// <summary>
        /// SessionId is compared with Guid.ToString(), which has no braces; a null folder ignores
        /// FolderName, and null is returned when nothing matches.
        /// </summary>
        public static IDictionary<string, object> Find(string wmiClass, Guid session, string folder = null) =>
            WmiClient.Query(wmiClass).FirstOrDefault(i => (string)i["SessionId"] == session.ToString()
                && (folder == null || (string)i["FolderName"] == folder));

        /// <summary>
        /// The instance is bound by its SessionId key, which InstrumentationManager-registered
        /// classes resolve through their bind method.
        /// </summary>
        public static object Call(string wmiClass, Guid session, string task, params string[] args) =>
            WmiClient.Invoke(wmiClass, new Dictionary<string, string> { { "SessionId", session.ToString() } }, task, args);

        /// <summary>Writes one event file, whole, into a log's folder.</summary>
        public void Event(string log, int id, DateTime utcTime, string provider, string security = "", string data = "")
        {
            string folder = Path.Combine(Dir, "events", log);
            Directory.CreateDirectory(folder);
            // The file is written under a name with no extension and then renamed to .xml, so a
            // file with the .xml name only ever exists with its full content.
            string file = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            // security is placed inside System, which ProfileEvent uses for the Security UserID
            // element; TimeCreated uses the round-trip "o" format.
            File.WriteAllText(file, $@"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'>
  <System><Provider Name='{provider}'/><EventID>{id}</EventID>
    <TimeCreated SystemTime='{utcTime.ToString("o", CultureInfo.InvariantCulture)}'/>{security}</System>
  <EventData>{data}</EventData>
</Event>");
            File.Move(file, file + ".xml");
        }

        public void ProfileEvent(int id, DateTime utcTime, string sid) =>
            Event(UserProfileLog, id, utcTime, "Microsoft-Windows-User Profile Service", $"<Security UserID='{sid}'/>");

        /// <summary>
        /// The condition is checked every 50 ms until it holds or the deadline passes, and once
        /// more in the assertion, so it may run many times.
        /// </summary>
        public static void Until(Func<bool> condition, double seconds = 5)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(50);
            Assert.True(condition(), "condition not met in time");
        }

        public void Dispose()
        {
            // The plug-in is stopped before the folder is deleted; an IOException during deletion
            // leaves the folder behind without failing the test.
            plugin.StopPlugin();
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
