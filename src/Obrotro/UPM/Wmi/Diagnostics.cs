/*
 * Exposes per-session storage health-check results as WMI instances keyed by session id and folder
 * name. Every row lives in one static list. Session.RunHealthCheck clears a session's rows and
 * adds fresh ones, and Session.LogoffComplete removes them. The WMI provider reads the list
 * through the enumerator and bind methods.
 */
using System;
using System.Collections.Generic;
using System.Management.Instrumentation;

namespace Obrotro.UPM.Wmi
{
    [ManagementEntity(Name = "Diagnostics")]
    class Diagnostics
    {
        [ManagementKey]
        public string SessionId { get; internal set; }

        [ManagementKey]
        public string FolderName { get; internal set; }

        [ManagementProbe]
        public string FolderGuid { get; internal set; }

        [ManagementProbe]
        public string SmbPath { get; internal set; }

        [ManagementProbe]
        public UInt32 NetworkLatency { get; internal set; }

        // The following are available in W2K8R2, XP SP3 and later OSs
        [ManagementProbe]
        public UInt64 DiskQuota { get; internal set; }

        [ManagementProbe]
        public UInt64 DiskUsage { get; internal set; }

        [ManagementEnumerator]
        public static System.Collections.IEnumerable EnumerateDiagnostics()
        {
            // Returns the shared list itself rather than a snapshot, unlike
            // Session.EnumerateSessions, which copies under a lock.
            return diagnostics;
        }

        [ManagementBind]
        public static Diagnostics GetInstance([ManagementName("SessionId")] string id, [ManagementName("FolderName")] string folder)
        {
            // Returns null when no row matches both keys. If two rows share the key pair, the one
            // added first is returned.
            return diagnostics.Find(s => ((s.SessionId == id) && (s.FolderName == folder)));
        }

        internal static void AddDiagnostics(Diagnostics diag)
        {
            diagnostics.Add(diag);
        }

        internal static void RemoveSession(string sessionId)
        {
            // Drops every row of the session, including the profile store row whose FolderName is
            // empty.
            diagnostics.RemoveAll(d => (d.SessionId == sessionId));
        }

        /// <summary>
        /// Shared by all methods here with no lock of its own.
        /// </summary>
        private static List<Diagnostics> diagnostics = new List<Diagnostics>();
    }
}
