/*
 * Tracks logon sessions as WMI Session instances, kept in a dictionary and a list that are only
 * touched under sessionsLock. AddSession builds each instance from registry details and a UPM
 * query, registers it with LogonTimings and Configuration, and starts a background thread that
 * writes a feature bitmap to the registry. RunHealthCheck, a WMI task, refreshes the profile
 * statistics and rebuilds the session's Diagnostics rows. LogoffComplete marks a session logged
 * off, and a later LogoffStarted for the same user removes it. A static constructor builds folder
 * name maps that turn redirected folder keys into display names and GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Management.Instrumentation;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.UPM.Wmi
{
    [ManagementEntity(Name = "Session")]
    class Session
    {
        /// <summary>
        /// One row of the folder mapping table. Name is null for folders that are known only by
        /// GUID.
        /// </summary>
        private struct FolderStrings
        {
            internal string Name;
            internal string Guid;
            internal string DisplayName;

            internal FolderStrings(string name, string guid, string displayName)
            {
                this.Name = name;
                this.Guid = guid;
                this.DisplayName = displayName;
            }
        }

        /// <summary>
        /// ProfileProviderForType picks one of these three values, and the result is published in
        /// ProfileProvider.
        /// </summary>
        private const ushort PROFILE_PROVIDER_UPM = 0;
        private const ushort PROFILE_PROVIDER_WINDOWS = 1;
        private const ushort PROFILE_PROVIDER_OTHER = 2;

        /// <summary>
        /// This key is used for WMI binding and for every static map here. Diagnostics rows and the
        /// other providers carry it too.
        /// </summary>
        [ManagementKey]
        public string SessionId { get; private set; }

        [ManagementProbe]
        public string logonSession { get; private set; }

        [ManagementProbe]
        public UInt16 ProfileProvider { get; private set; }

        /// <summary>
        /// Holds the raw UPM_PROFILE_TYPE value cast to ushort. GetProfileStats casts it back to
        /// choose which statistics query to run.
        /// </summary>
        [ManagementProbe]
        public UInt16 ProfileType { get; private set; }

        /// <summary>
        /// This value and the two counts below are reset to zero at the start of every health
        /// check. They stay zero if the query fails or the profile type is neither UPM-managed nor
        /// roaming.
        /// </summary>
        [ManagementProbe]
        public UInt64 ProfileSize { get; private set; }

        [ManagementProbe]
        public UInt32 ProfileFileCount { get; private set; }

        [ManagementProbe]
        public UInt32 ProfileFolderCount { get; private set; }

        /// <summary>
        /// The pending area values are written only by GetUpmProfileStats, and GetProfileStats
        /// never resets them. They therefore keep earlier results when a later UPM query fails.
        /// </summary>
        [ManagementProbe]
        public UInt64 PendingAreaSize { get; private set; }

        [ManagementProbe]
        public UInt32 PendingAreaFileCount { get; private set; }

        [ManagementProbe]
        public UInt32 PendingAreaFolderCount { get; private set; }

        [ManagementTask]
        public void RunHealthCheck()
        {
            // Only the success path reaches the matching exit trace, because every early return
            // below skips it.
            Cdf.Trace.TraceEntryExit("RunHealthCheck entry");

            uint status = 0;
            // Statistics are refreshed first and report no outcome, so a failed statistics query
            // does not stop the health check.
            GetProfileStats();

            // These locals receive the COM call's out values. The folder data arrive as untyped
            // objects and are cast to arrays after the call.
            string userStorePath = "";
            UInt64 userStoreAvailableBytes = 0, userStoreTotalBytes = 0, userStoreFreeBytes = 0;
            string[] redirectedFoldersArray = null;
            string[] redirectedSharesArray = null;
            UInt64[] folderAvailableBytesArray = null;
            UInt64[] folderTotalBytesArray = null;
            UInt64[] folderFreeBytesArray = null;
            object redirectedFolders = null;
            object redirectedShares = null;
            object folderAvailableBytes = null;
            object folderTotalBytes = null;
            object folderFreeBytes = null;

            // Retrying the com call in case of an error.
            bool success = TryWithFixHelper.Do(() => Com.UpmService.HealthCheck(Details.SessionNumber, out userStorePath,
                out userStoreAvailableBytes, out userStoreTotalBytes, out userStoreFreeBytes,
                out redirectedFolders, out redirectedShares,
                out folderAvailableBytes, out folderTotalBytes, out folderFreeBytes, out status), Com.FixComServerException);

            // Checking if we are able to successfully resolve the issue with retry logic.
            if (!success) return;
            
            // A null object stays null through these casts, while an object of a different array
            // type would throw InvalidCastException.
            redirectedFoldersArray = (string[])redirectedFolders;
            redirectedSharesArray = (string[])redirectedShares;
            folderAvailableBytesArray = (UInt64[])folderAvailableBytes;
            folderTotalBytesArray = (UInt64[])folderTotalBytes;
            folderFreeBytesArray = (UInt64[])folderFreeBytes;

            // Returning here keeps the session's previous Diagnostics rows, because they are only
            // removed after this check.
            if (status != 0)
            {
                Cdf.Trace.TraceMsg("HealthCheck returned non-zero status {0}", status);
                return;
            }

            // Remove existing diagnostics, they are about to be replaced with new results
            Diagnostics.RemoveSession(SessionId);

            // Add health check entry for profile store
            Cdf.Trace.TraceMsg("RunHealthCheck creating a Diagnostics entry for the profile");
            // No latency is measured. The value is 1 when any of the three store byte counts is
            // non-zero, otherwise UInt32.MaxValue. For example, three zero counts give 4294967295.
            UInt32 latency = (userStoreAvailableBytes != 0 || userStoreFreeBytes != 0 || userStoreTotalBytes != 0) ? 1u : UInt32.MaxValue;
            // The profile store row uses an empty FolderName as its key and a null GUID. DiskUsage
            // is total minus available, so 100 GB total with 40 GB available gives 60 GB.
            Diagnostics.AddDiagnostics(new Diagnostics
            {
                SessionId = SessionId,
                FolderName = "",
                FolderGuid = null,
                SmbPath = userStorePath,
                NetworkLatency = latency,
                DiskQuota = userStoreTotalBytes,
                DiskUsage = (userStoreTotalBytes - userStoreAvailableBytes),
            });

            // Add health check entries for redirected folders
            if (redirectedFoldersArray == null)
            {
                // This path leaves the profile store row in place, and it returns without the exit
                // trace.
                Cdf.Trace.TraceMsg("HealthCheck didn't return any redirected folders");
                return;
            }

            // folderIdx pairs each folder name with the entry at the same position in the four
            // parallel arrays.
            int folderIdx = 0;
            foreach (string folder in redirectedFoldersArray)
            {
                Cdf.Trace.TraceMsg("RunHealthCheck creating a Diagnostics entry for {0}", folder);

                // The loop stops at the first index that any companion array lacks. Rows already
                // added for earlier folders remain.
                if (folderIdx >= redirectedSharesArray.Length ||
                    folderIdx >= folderAvailableBytesArray.Length ||
                    folderIdx >= folderTotalBytesArray.Length ||
                    folderIdx >= folderFreeBytesArray.Length)
                {
                    Cdf.Trace.TraceMsg("RunHealthCheck returned mismatched arrays");
                    break;
                }
                    
                // Folders use the same rule as the store: 1 if any byte count is non-zero, else
                // UInt32.MaxValue.
                latency = (folderAvailableBytesArray[folderIdx] != 0 ||
                           folderFreeBytesArray[folderIdx] != 0 ||
                           folderTotalBytesArray[folderIdx] != 0) ? 1u : UInt32.MaxValue;

                string display;
                string guid;

                // The display name becomes the FolderName key. Two folders that resolve to the
                // same display name therefore give rows with the same key pair, and
                // Diagnostics.GetInstance returns the earlier one.
                GetFolderStrings(folder, out display, out guid);

                Diagnostics.AddDiagnostics(new Diagnostics
                {
                    SessionId = SessionId,
                    FolderName = display,
                    FolderGuid = guid,
                    SmbPath = redirectedSharesArray[folderIdx],
                    NetworkLatency = latency,
                    DiskQuota = folderTotalBytesArray[folderIdx],
                    DiskUsage = (folderTotalBytesArray[folderIdx] - folderAvailableBytesArray[folderIdx]),
                });

                // The index advances only after a row is added, so it stays aligned with the
                // position in redirectedFoldersArray.
                ++folderIdx;
            }

            Cdf.Trace.TraceEntryExit("RunHealthCheck exit");
        }

        /// <summary>
        /// Copies the list under the lock, so a WMI enumeration can run while sessions are added or
        /// removed.
        /// </summary>
        [ManagementEnumerator]
        public static System.Collections.IEnumerable EnumerateSessions()
        {
            lock (sessionsLock)
            {
                return new List<Session>(sessions);
            }
        }

        /// <summary>
        /// Returns null when the id is not registered.
        /// </summary>
        [ManagementBind]
        public static Session GetInstance([ManagementName("SessionId")] string id)
        {
            Session s;

            lock (sessionsLock)
            {
                sessionForId.TryGetValue(id, out s);
            }

            return s;
        }

        private void GetProfileStats()
        {
            // Only the store totals are reset here, and the pending area properties are left as
            // they were.
            ProfileSize = 0;
            ProfileFileCount = ProfileFolderCount = 0;

            // Any profile type other than UPM-managed or roaming keeps the zeroed values.
            switch ((UpmCom.UPM_PROFILE_TYPE) this.ProfileType)
            {
                case UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_UPM_MANAGED:
                    GetUpmProfileStats();
                    break;

                case UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_MS_ROAMING:
                    GetRoamingProfileStats();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Starts an asynchronous statistics task in the service, polls its state once a second,
        /// and on completion reads the result into the profile properties.
        /// </summary>
        private void GetRoamingProfileStats()
        {
            uint status = 0;
            uint taskId = 0;
            // With a one-second sleep per pass, polling gives up after about 20 seconds and leaves
            // the values at zero.
            const int MAX_RETRIES = 20;

            //Retry on com server faults
            bool success = TryWithFixHelper.Do(() => Com.UpmService.QueryRoamingProfileStats(Details.SessionNumber, 0, out taskId, out status), Com.FixComServerException);

            if (!success)
            {
                return;
            }

            // A non-zero start status means there is no task to poll.
            if (status != 0)
            {
                Cdf.Trace.TraceMsg("RunHealthCheck: QueryRoamingProfileStats returned non-zero status {0}", status);
                return;
            }

            int retries = 0;
            // status is overwritten by each QueryTaskStatus call, so a non-zero status also ends
            // the loop through the break below.
            while (status == 0 && retries < MAX_RETRIES)
            {
                UpmCom.UPM_TASK_STATE taskState = UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_PENDING;
                success = TryWithFixHelper.Do(() => Com.UpmService.QueryTaskStatus(taskId, out taskState, out status), Com.FixComServerException);

                if (!success)
                {
                    return;
                }

                // A failed status query ends polling and leaves the statistics at zero.
                if (status != 0)
                {
                    Cdf.Trace.TraceMsg("RunHealthCheck: QueryTaskStatus returned non-zero status {0}", status);
                    break;
                }

                // Once the task completes, the result is fetched once and the loop exits whatever
                // that fetch reports.
                if (taskState == UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_COMPLETED)
                {
                    String profilePath;
                    // The struct is zeroed before the call, so the trace below never reports
                    // leftover values.
                    UpmCom.UpmProfileStats profileStats = new UpmCom.UpmProfileStats();
                    profileStats.FileBytes = 0;
                    profileStats.FileCount = 0;
                    profileStats.FolderCount = 0;
                    uint queryStatus = 0;

                    success = TryWithFixHelper.Do(() => Com.UpmService.QueryRoamingProfileStatsResult(taskId, out queryStatus, out profilePath, out profileStats, out status), Com.FixComServerException);

                    if (!success)
                    {
                        return;
                    }

                    Cdf.Trace.TraceMsg("QueryRoamingProfileStatsResult returned status {0}, query status {1}", status, queryStatus);

                    // Values are applied only when both the call status and the query status are
                    // zero. Otherwise the zeros set by GetProfileStats remain.
                    if (status == 0)
                    {
                        if (queryStatus == 0)
                        {
                            ProfileSize = profileStats.FileBytes;
                            ProfileFileCount = profileStats.FileCount;
                            ProfileFolderCount = profileStats.FolderCount;
                        }
                    }

                    break;
                }

                // A cancelled task stops polling at once instead of waiting out the remaining
                // retries.
                if (taskState == UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_CANCELLED)
                {
                    Cdf.Trace.TraceMsg("RunHealthCheck: QueryRoamingProfileStats task cancelled");
                    break;
                }

                // Any state other than completed or cancelled counts as one retry before the next
                // poll.
                retries++;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// One service call returns two statistics blocks, one for the user store and one for the
        /// pending area. Each is copied into its own set of properties.
        /// </summary>
        private void GetUpmProfileStats()
        {
            // Both structs start zeroed before the call fills them.
            UpmCom.UpmProfileStats userStoreStats = new UpmCom.UpmProfileStats();
            userStoreStats.FileBytes = 0;
            userStoreStats.FileCount = 0;
            userStoreStats.FolderCount = 0;

            UpmCom.UpmProfileStats pendingAreaStats = new UpmCom.UpmProfileStats();
            pendingAreaStats.FileBytes = 0;
            pendingAreaStats.FileCount = 0;
            pendingAreaStats.FolderCount = 0;

            uint status = 0;

            bool success = TryWithFixHelper.Do(() => Com.UpmService.QueryUpmProfileStats(Details.SessionNumber, out userStoreStats,
                out pendingAreaStats, out status), Com.FixComServerException);

            if (!success)
            {
                return;
            }

            // On a non-zero status neither set of properties changes. The profile totals then stay
            // at the zeros set by GetProfileStats.
            if (status != 0)
            {
                Cdf.Trace.TraceMsg("RunHealthCheck: QueryUpmProfileStats returned non-zero status {0}", status);
                return;
            }

            ProfileSize = userStoreStats.FileBytes;
            ProfileFileCount = userStoreStats.FileCount;
            ProfileFolderCount = userStoreStats.FolderCount;

            PendingAreaSize = pendingAreaStats.FileBytes;
            PendingAreaFileCount = pendingAreaStats.FileCount;
            PendingAreaFolderCount = pendingAreaStats.FolderCount;
        }

        /// <summary>
        /// Registry-derived identity of a session. UserSid lets LogoffStarted match sessions of the
        /// same user, and SessionNumber addresses the service calls and the registry keys.
        /// </summary>
        private class SessionDetails
        {
            internal string UserSid { get; set; }
            internal UInt32 SessionNumber { get; set; }
        }

        /// <summary>
        /// Set once in AddSession. It is never null for a registered session, because AddSession
        /// returns before creating one when the registry lookup fails.
        /// </summary>
        private SessionDetails Details { get; set; }

        /// <summary>
        /// Registers a new session. It reads the registry details, asks the service for the profile
        /// type, and adds the session to both collections and to the timing and configuration
        /// providers. It then starts telemetry. An unreadable registry entry or a duplicate id
        /// leaves nothing registered.
        /// </summary>
        internal static void AddSession(string sessionId)
        {
            SessionDetails sessionDetails;

            Cdf.Trace.TraceEntryExit("New session for id {0}", sessionId);

            // Get the user SID and session number from the registry
            FindSessionDetails(sessionId, out sessionDetails);
            // Without registry details the session is never created, so WMI cannot see it.
            if (sessionDetails == null)
            {
                Cdf.Trace.TraceMsg("Session id {0} failed to read from registry", sessionId);
                return;
            }

            // Query UPM for profile type and provider.
            UpmCom.UPM_PROFILE_TYPE profileType = UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_OTHER;
            // The type starts as UPM_PROFILE_TYPE_OTHER before the service call.
            uint status = 0;
            TryWithFixHelper.Do(() => Com.UpmService.QuerySessionInfo(sessionDetails.SessionNumber, out profileType, out status), Com.FixComServerException);
            // Retry on failures and log.

            Session s = new Session
            {
                SessionId = sessionId,
                ProfileProvider = ProfileProviderForType(profileType),
                ProfileType = (ushort)profileType,
                logonSession = "0",
                ProfileSize = 0,
                ProfileFileCount = 0,
                ProfileFolderCount = 0,
                Details = sessionDetails,
            };

            // The duplicate check and every registration happen under one lock, so no other thread
            // sees the session in only some of the maps.
            lock (sessionsLock)
            {
                if (sessionForId.ContainsKey(sessionId))
                {
                    // The new Session is discarded, and no telemetry thread is started for it.
                    Cdf.Trace.TraceMsg("Session id {0} is a duplicate", sessionId);
                    return;
                }

                sessionForId.Add(s.SessionId, s);
                sessions.Add(s);

                // Both providers are keyed by the same session id, and LogoffComplete removes
                // them.
                LogonTimings.AddSession(sessionId, s.Details.UserSid, s.Details.SessionNumber);
                Configuration.AddSession(sessionId, s.Details.SessionNumber);
            }

            // Telemetry data
            try
            {
                // Runs outside the lock. A failure is only logged and does not undo the
                // registration above.
                WriteUpmTelemetryData(s);
            }
            catch (Exception ex)
            {
                Cdf.Trace.AOLogCriticalError($"An unexpected error occured when writing UPM telemetry data: {ex.Message}");
            }

            Cdf.Trace.TraceEntryExit("New session for id {0}", sessionId);
        }

        /// <summary>
        /// Null, empty and "0" count as off, and any other string counts as on. For example, "1" is
        /// on and so is "false".
        /// </summary>
        internal static bool IsFeatureOn(string val)
        {
            return !string.IsNullOrEmpty(val) && val != "0";
        }

        /// <summary>
        /// Builds a UpmFeatures bitmap from the session's effective configuration and hands it to a
        /// background thread that writes it to the registry. The thread starts even when the
        /// service is inactive and the bitmap is None.
        /// </summary>
        internal static void WriteUpmTelemetryData(Session session)
        {
            UpmFeatures bitmap = UpmFeatures.None;
            // The session's Configuration instance is registered in AddSession before this call.
            Configuration icaConfigs = Configuration.GetInstance(session.SessionId);
            if(IsFeatureOn(icaConfigs.GetEffectiveConfiguration("General Settings", "ServiceActive")))
            {
                // The first entry of the container list decides the storage mode. Empty gives
                // FileBased only, "*" gives ContainerBased only, and any other value gives both.
                string profileContainerList = icaConfigs.GetEffectiveConfiguration("ProfileContainerList", "ProfileContainerList0");
                if (!string.IsNullOrEmpty(profileContainerList))
                {
                    bitmap |= UpmFeatures.ContainerBased;
                }
                if (string.IsNullOrEmpty(profileContainerList) || profileContainerList != "*")
                {
                    bitmap |= UpmFeatures.FileBased;
                }

                // Every enum name is visited. Apart from the cases below, a name is read as a
                // "General Settings" value with the same name and set when that value is on.
                string[] features = Enum.GetNames(typeof(UpmFeatures));
                foreach (string feature in features)
                {
                    try
                    {
                        switch (feature)
                        {
                            // These flags are already decided above, or carry no bit.
                            case "None":
                            case "ContainerBased":
                            case "FileBased":
                                break;

                            // Both settings must be on. For example, EnableVHDCompact "1" with
                            // AutoExtend "0" leaves the bit clear.
                            case "DiskCompactionAndExtend":
                                string vhdDiskCompaction = icaConfigs.GetEffectiveConfiguration("General Settings", "EnableVHDCompact");
                                string autoExtend = icaConfigs.GetEffectiveConfiguration("General Settings", "AutoExtend");

                                // DiskCompactionAndExtend is switched on only when EnableVHDCompact and AutoExtend both are ON.
                                if (IsFeatureOn(vhdDiskCompaction) && IsFeatureOn(autoExtend))
                                {
                                    bitmap |= UpmFeatures.DiskCompactionAndExtend;
                                }
                                break;

                            // These lists are read from a section named after the feature, using
                            // its first entry, for example the key feature + "0".
                            case "OneDriveContainer":
                            case "SharedStoreFileInclusionList":
                                // These features are switched on if the list is non empty.
                                if (string.IsNullOrEmpty(icaConfigs.GetEffectiveConfiguration(feature, feature + "0")))
                                {
                                    break;
                                }
                                // The bit is found by parsing the enum member with the same name
                                // as the feature.
                                bitmap |= (UpmFeatures)Enum.Parse(typeof(UpmFeatures), feature);
                                break;

                            default:
                                if (IsFeatureOn(icaConfigs.GetEffectiveConfiguration("General Settings", feature)))
                                {
                                    bitmap |= (UpmFeatures)Enum.Parse(typeof(UpmFeatures), feature);
                                }    
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Cdf.Trace.AOLogCriticalError("Failed to generate bitmap for feature " + feature + " with exception:" + ex.Message);
                    }
                }
            }

            // A background thread lets registry retries run without delaying AddSession or keeping
            // the process alive.
            new Thread(() => MonitorTelemetryKey(session.Details.SessionNumber, bitmap))
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Writes the bitmap to the session's Telemetry key under HKLM, making up to 10 attempts. A
        /// missing key waits 30 seconds before the next try, and other failures wait 5 seconds. A
        /// key that never appears gives up after about five minutes.
        /// </summary>
        private static void MonitorTelemetryKey(uint sessionNumber, UpmFeatures bitmap)
        {
            string regPath = $"SOFTWARE\\Obrotro\\Ica\\Session\\{sessionNumber}\\Telemetry";
            int retries = 0;
            const int MAX_RETRIES = 10;
            var doneRetrying = false;

            while (retries < MAX_RETRIES && !doneRetrying)
            {
                try
                {
                    // The key is opened writable, and a new handle is opened and disposed on each
                    // attempt.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
                    {
                        if (key != null)
                        {
                            try
                            {
                                key.SetValue("CPM_feature", bitmap, RegistryValueKind.DWord);
                                // Success ends the loop without using up a retry.
                                doneRetrying = true;
                                Cdf.Trace.TraceMsg("feature successfully written to the registry.");
                            }
                            catch (Exception ex)
                            {
                                Cdf.Trace.TraceErr($"Failed to set value with unexpected exception: {ex.Message}. Attempted: {retries}");
                                retries++;
                                Thread.Sleep(5000);
                            }
                        }
                        else
                        {
                            retries++;
                            Cdf.Trace.TraceErr($"Failed to open telemetry registry key... Attempted: {retries}");
                            Thread.Sleep(30000);
                        }
                    }
                }
                catch(Exception ex)
                {
                    retries++;
                    Cdf.Trace.TraceErr($"Failed to call openSubkey for {regPath} with unexpected exception: {ex.Message}. Attempted: {retries}");
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Starts logoff timing for a session. Before that, it drops every older session of the
        /// same user that LogoffComplete has already marked logged off. A session therefore stays
        /// visible after logoff until the same user's next logoff begins.
        /// </summary>
        internal static void LogoffStarted(string sessionId)
        {
            lock (sessionsLock)
            {
                Session session;

                Cdf.Trace.TraceEntryExit("Logoff started for session for id {0}", sessionId);

                // An unknown id is only traced, and logoff timing is not started.
                if (!sessionForId.TryGetValue(sessionId, out session))
                {
                    Cdf.Trace.TraceMsg("Session id {0} not found", sessionId);
                    return;
                }

                // Remove any existing session for the same user, depends on LogoffComplete being called to clear loggedOff
                List<Session> oldSessions = sessions.FindAll(s => s.IsLoggedOffSessionForUser(session.Details.UserSid));
                sessions.RemoveAll(s => s.IsLoggedOffSessionForUser(session.Details.UserSid));

                foreach (var s in oldSessions)
                {
                    Cdf.Trace.TraceMsg("Removing old session {0}", s.SessionId);
                    sessionForId.Remove(s.SessionId);
                    LogoffTimings.RemoveSession(s.SessionId);
                }

                // Added after the removals, so an old entry with a different id cannot displace
                // it.
                LogoffTimings.AddSession(sessionId, session.Details.SessionNumber);

                Cdf.Trace.TraceEntryExit("LogoffStarted for id {0} exiting", sessionId);
            }
        }

        /// <summary>
        /// Matches only sessions whose loggedOff flag LogoffComplete has set.
        /// </summary>
        private bool IsLoggedOffSessionForUser(string sid)
        {
            return (Details.UserSid == sid && loggedOff);
        }

        /// <summary>
        /// Marks the session logged off and removes its logon timing, configuration and Diagnostics
        /// rows. The Session itself stays in both collections until a later LogoffStarted for the
        /// same user.
        /// </summary>
        internal static void LogoffComplete(string sessionId)
        {
            lock (sessionsLock)
            {
                Session session;

                Cdf.Trace.TraceEntryExit("Logoff complete for id {0}", sessionId);

                if (!sessionForId.TryGetValue(sessionId, out session))
                {
                    Cdf.Trace.TraceMsg("Session id {0} not found", sessionId);
                    return;
                }

                // This flag is what LogoffStarted later tests to decide removal.
                session.loggedOff = true;
                LogonTimings.RemoveSession(sessionId);
                Configuration.RemoveSession(sessionId);
                Diagnostics.RemoveSession(sessionId);

                Cdf.Trace.TraceEntryExit("LogoffComplete for id {0} exiting", sessionId);
            }
        }

        /// <summary>
        /// Reads the session number from a value named "{sessionId}" under the CtxSessions key. It
        /// then reads UserSid from that number's Connection subkey. For example, a value of 3 leads
        /// to key "3\Connection". details stays null on every failure path.
        /// </summary>
        private static void FindSessionDetails(string sessionId, out SessionDetails details)
        {
            Cdf.Trace.TraceEntryExit("FindSessionDetails for id {0} start", sessionId);

            const string regKey = @"Software\Obrotro\ICA\Session";
            RegistryKey sessions = null;
            RegistryKey ctxSessions = null;
            RegistryKey session = null;
            details = null;

            try
            {
                sessions = Registry.LocalMachine.OpenSubKey(regKey);
                if (sessions == null)
                {
                    Cdf.Trace.TraceMsg("FindSessionDetails for {0} failed to open sessions key {1}", sessionId, regKey);
                    return;
                }

                ctxSessions = sessions.OpenSubKey("CtxSessions");
                if (ctxSessions == null)
                {
                    Cdf.Trace.TraceMsg("FindSessionDetails for {0} failed to open {1} key", sessionId, "CtxSessions");
                    return;
                }

                // The registry value name is the session id wrapped in braces.
                string guid = "{" + sessionId + "}";
                object sessionNumberValue = ctxSessions.GetValue(guid);
                if (sessionNumberValue == null)
                {
                    Cdf.Trace.TraceMsg("FindSessionDetails for {0} failed to get session number", sessionId);
                    return;
                }

                UInt32 number;
                // ToString followed by a parse accepts the number whether it is stored as a DWORD
                // or as a digit string.
                if (!UInt32.TryParse(sessionNumberValue.ToString(), out number))
                {
                    Cdf.Trace.TraceMsg("FindSessionDetails for {0} failed to parse session number {1}", sessionId, sessionNumberValue.ToString());
                    return;
                }

                session = sessions.OpenSubKey(number.ToString() + "\\Connection");
                if (session == null)
                {
                    Cdf.Trace.TraceMsg("FindSessionDetails for {0} failed to open this session's key", sessionId);
                    return;
                }

                object userSidValue = session.GetValue("UserSid");
                if (userSidValue == null)
                {
                    Cdf.Trace.TraceMsg("FindSessionDetails for {0} failed to get UserSid", sessionId);
                    return;
                }

                string sid;
                try
                {
                    // A UserSid stored as anything other than a string fails this cast and is
                    // treated as missing.
                    sid = (string)userSidValue;
                }
                catch (InvalidCastException)
                {
                    Cdf.Trace.TraceMsg("FindSessionDetails for {0} failed to cast UserSid {1}", sessionId, userSidValue);
                    return;
                }

                details = new SessionDetails {SessionNumber = number, UserSid = sid};
            }
            catch (System.Security.SecurityException e)
            {
                Cdf.Trace.TraceMsg("FindSessionDetails for {0} security exception\n{1}", sessionId, e);
            }
            catch (UnauthorizedAccessException e)
            {
                Cdf.Trace.TraceMsg("FindSessionDetails for {0} access exception\n{1}", sessionId, e);
            }
            finally
            {
                // Each key is closed only if it was opened, so a failure at any step closes
                // exactly the keys obtained so far.
                if (session != null) session.Close();
                if (ctxSessions != null) ctxSessions.Close();
                if (sessions != null) sessions.Close();
            }
        }

        /// <summary>
        /// Resolves a folder key from the health check into a display name and a GUID string. A
        /// GUID key keeps itself as the GUID and uses its display name, or itself when it is
        /// unmapped. For example, "Personal" gives the Documents GUID with display "Documents". An
        /// unknown name gives a null GUID and displays as itself.
        /// </summary>
        private static void GetFolderStrings(string folderName, out string displayName, out string folderGuid)
        {
            Guid guid;
            if (Guid.TryParse(folderName, out guid)) // if folderName is a guid, return it as is
            {
                folderGuid = folderName;
                // The lookup is an exact string match against the uppercase braced GUIDs in the
                // table.
                if (!folderKeyToDisplayName.TryGetValue(folderName, out displayName)) // if we cannot find a match, return the guid
                {
                    displayName = folderGuid;
                }
            }
            else if (folderNameToGuid.TryGetValue(folderName, out folderGuid))
            {
                // This indexer always finds the name, because InitialiseFolderMapping adds every
                // named entry to both maps.
                displayName = folderKeyToDisplayName[folderName];
            }
            else
            {
                folderGuid = null;
                displayName = folderName;
            }
        }

        /// <summary>
        /// Guards sessionForId, sessions and the loggedOff flags. Every access to them in this
        /// class takes this lock.
        /// </summary>
        private static readonly object sessionsLock = new object();
        /// <summary>
        /// The dictionary serves lookup by id, and the list gives WMI the order in which sessions
        /// were added.
        /// </summary>
        private static readonly IDictionary<string, Session> sessionForId = new Dictionary<string, Session>();
        private static readonly List<Session> sessions = new List<Session>();

        /// <summary>
        /// Keyed by folder name only. Entries without a name are absent.
        /// </summary>
        private static readonly IDictionary<string, string> folderNameToGuid = new Dictionary<string, string>();
        /// <summary>
        /// Keyed both by folder name and by GUID string, so either form of key resolves to a
        /// display name.
        /// </summary>
        private static readonly IDictionary<string, string> folderKeyToDisplayName = new Dictionary<string, string>();

        /// <summary>
        /// Set by LogoffComplete and read by IsLoggedOffSessionForUser, both under sessionsLock.
        /// </summary>
        private bool loggedOff;

        /// <summary>
        /// If the mapping throws, the type initializer fails, and every later use of Session raises
        /// TypeInitializationException.
        /// </summary>
        static Session()
        {
            InitialiseFolderMapping();
        }

        private static void InitialiseFolderMapping()
        {
            // CSIDL folder names, Known Folder GUIDs and Known Folder Display Names from knownfolders.h.
            // All knownfolders listed here are takeNotice=ON as defined by knownfolders.xml.
            FolderStrings[] folderMapping =
            {
                // Knownfolders with CSIDL equivalents
                new FolderStrings("AppData", "{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}", "Roaming"),
                new FolderStrings("Local AppData", "{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}", "Local"),
                new FolderStrings("My Video", "{18989B1D-99B5-455B-841C-AB7C74E4DDFC}", "Videos"),
                new FolderStrings("My Pictures", "{33E28130-4E1E-4676-835A-98395C3BC3BB}", "Pictures"),
                new FolderStrings("Desktop", "{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}", "Desktop"),
                new FolderStrings("History", "{D9DC8A3B-B784-432E-A781-5A1130A75963}", "History"),
                new FolderStrings("NetHood", "{C5ABBF53-E17F-4121-8900-86626FC2C973}", "Network Shortcuts"),
                new FolderStrings("Cookies", "{2B0F765D-C0E9-4171-908E-08A611B84FF6}", "Cookies"),
                new FolderStrings("Favorites", "{1777F761-68AD-4D8A-87BD-30B759FA33DD}", "Favorites"),
                new FolderStrings("SendTo", "{8983036C-27C0-404B-8F08-102D10DCFD74}", "SendTo"),
                new FolderStrings("Start Menu", "{625B53C3-AB48-4EC1-BA1F-A1EF4146FC19}", "Start Menu"),
                new FolderStrings("My Music", "{4BD8D571-6D19-48D3-BE97-422220080E43}", "Music"),
                new FolderStrings("Programs", "{A77F5D77-2E2B-44C3-A6A2-ABA601054A51}", "Programs"),
                new FolderStrings("Recent", "{AE50C081-EBD2-438A-8655-8A092E34987A}", "Recent Items"),
                new FolderStrings("CD Burning", "{9E52AB10-F80D-49DF-ACB8-4330F5687855}", "Temporary Burn Folder"),
                new FolderStrings("PrintHood", "{9274BD8D-CFD1-41C3-B35E-B13F55A758F4}", "Printer Shortcuts"),
                new FolderStrings("Startup", "{B97D20BB-F46A-4C97-BA10-5E3608430854}", "Startup"),
                new FolderStrings("Administrative Tools", "{724EF170-A42D-4FEF-9F26-B60E846FBA4F}",
                    "Administrative Tools"),
                new FolderStrings("Cache", "{352481E8-33BE-4251-BA85-6007CAEDCF9D}", "Temporary Internet Files"),
                new FolderStrings("Templates", "{A63293E8-664E-48DB-A079-DF759E0509F7}", "Templates"),
                new FolderStrings("Fonts", "{FD228CB7-AE11-4AE3-864C-16F3910AB8FE}", "Fonts"),
                new FolderStrings("Personal", "{FDD39AD0-238F-46AF-ADB4-6C85480369C7}", "Documents"),

                // Knownfolders without CSIDL equivalents and only display name in UPM strings table.
                new FolderStrings(null, "{1B3EA5DC-B587-4786-B4EF-BD1DC332AEAE}", "Libraries"),
                new FolderStrings(null, "{56784854-C6CB-462B-8169-88E350ACB882}", "Contacts"),
                new FolderStrings(null, "{7D1D3A04-DEBB-4115-95CF-2F29DA2920DA}", "Searches"),
                new FolderStrings(null, "{374DE290-123F-4565-9164-39C4925E467B}", "Downloads"),
                new FolderStrings(null, "{A520A1A4-1780-4FF6-BD18-167343C5AF16}", "LocalLow"),
                new FolderStrings(null, "{BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968}", "Links"),
                new FolderStrings(null, "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}", "Saved Games")
            };

            try
            {
                foreach (var mapping in folderMapping)
                {
                    // Folders without a name can be reached only through their GUID.
                    if (mapping.Name != null)
                    {
                        folderNameToGuid.Add(mapping.Name, mapping.Guid);
                        folderKeyToDisplayName.Add(mapping.Name, mapping.DisplayName);
                    }
                    // A duplicate name or GUID in the table would make Add throw here.
                    folderKeyToDisplayName.Add(mapping.Guid, mapping.DisplayName);
                }
            }
            catch (Exception e)
            {
                // An exception here is a failure to produce the required mapping
                Cdf.Trace.TraceMsg("Exception initialising folder maps: {0}", e);
                // The exception is rethrown after logging, so a partial mapping is never used.
                throw;
            }
        }

        /// <summary>
        /// Maps a profile type to the ProfileProvider value. UPM-managed gives UPM, and MS roaming
        /// gives Windows. Any other type whose numeric value is 2 or less also gives UPM, and
        /// larger values give OTHER.
        /// </summary>
        private static ushort ProfileProviderForType(UpmCom.UPM_PROFILE_TYPE profileType)
        {
            switch (profileType)
            {
                case UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_UPM_MANAGED: // UPM
                    return PROFILE_PROVIDER_UPM;

                case UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_MS_ROAMING: // MS roaming profile
                    return PROFILE_PROVIDER_WINDOWS;

                default:
                    // The first three profile types are all provided by UPM
                    return ((uint)profileType <= 2u) ? PROFILE_PROVIDER_UPM : PROFILE_PROVIDER_OTHER;
            }
        }
    }
}
