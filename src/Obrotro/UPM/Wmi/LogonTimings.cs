/*
 * Collects per-logon timestamps from three Windows event logs and publishes them as WMI instances
 * keyed by session ID. Two sources feed one shared list of timing objects: the session
 * notifications PrepareSession, AddSession and RemoveSession, and event-log records. Either source
 * may create an object first, and the other finds it later by user SID. Watcher callbacks and a
 * backlog read only parse each record and queue it to the thread pool, where one field is stamped
 * under the allTimings lock. The three log watchers are switched on when the incomplete list gains
 * its first object and off when it empties, and a timer drops old session preparation times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Management.Instrumentation;
using System.Security.Principal;
using System.Threading;
using System.Timers;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Each instance holds the milestones of one user logon. A field at DateTime.MinValue means
    /// that milestone has not been seen, and every stored time is UTC.
    /// </summary>
    [ManagementEntity(Name = "LogonTimings")]
    class LogonTimings
    {
        /// <summary>
        /// Null until AddSession ties the object to a session. Objects created from events alone
        /// are therefore absent from the sessions map and cannot be bound or enumerated.
        /// </summary>
        [ManagementKey]
        public string SessionId { get; private set; }

        [ManagementProbe]
        public DateTime ProfileLoadStart { get; private set; }

        [ManagementProbe]
        public DateTime ProfileLoaded { get; private set; }

        [ManagementProbe]
        public DateTime GroupPolicyStart { get; private set; }

        [ManagementProbe]
        public DateTime GroupPolicyComplete { get; private set; }

        [ManagementProbe]
        public DateTime LogonScriptsStart { get; private set; }

        [ManagementProbe]
        public DateTime LogonScriptsComplete { get; private set; }

        /// <summary>
        /// Set from a desktop-ready record plus one second, and found by session number rather than
        /// by SID.
        /// </summary>
        [ManagementProbe]
        public DateTime DesktopReady { get; private set; }

        /// <summary>
        /// Taken from the timestamp inside the record's data, not from the record's creation time.
        /// </summary>
        [ManagementProbe]
        public DateTime UserInitStart { get; private set; }

        /// <summary>
        /// Set from the shell-begin record's data timestamp, as UserInitStart is from the userinit
        /// record.
        /// </summary>
        [ManagementProbe]
        public DateTime UserInitComplete { get; private set; }

        /// <summary>
        /// Recorded but not among the milestones CheckIfTimingsComplete requires.
        /// </summary>
        [ManagementProbe]
        public DateTime UPMStart { get; private set;}

        /// <summary>
        /// User SID in string form and the join key between session notifications and event
        /// records, so AddSession's userSid must match the form SecurityIdentifier.ToString
        /// produces.
        /// </summary>
        private string sid;
        /// <summary>
        /// UInt32.MaxValue until AddSession supplies a number; desktop-ready records are matched on
        /// this value.
        /// </summary>
        private UInt32 sessionNumber;

        [ManagementEnumerator]
        public static IEnumerable EnumerateLogonTimings()
        {
            lock (sessions)
            {
                // Returns a copy so WMI can enumerate after the lock is released while sessions
                // keep changing.
                return new List<LogonTimings>(sessions.Values);
            }
        }

        /// <summary>
        /// WMI bind for one instance by its key.
        /// </summary>
        [ManagementBind]
        public static LogonTimings GetInstance([ManagementName("SessionId")] string id)
        {
            LogonTimings t;

            lock (sessions)
            {
                // An unknown id leaves t null, and null is returned as is.
                sessions.TryGetValue(id, out t);
            }

            return t;
        }

        /// <summary>
        /// Records when a session began preparing, so that if its logon later starts the watchers,
        /// the backlog read reaches back to that moment.
        /// </summary>
        internal static void PrepareSession(string sessionId)
        {
            Cdf.Trace.TraceEntryExit("LogonTimings.PrepareSession {0} entry", sessionId);
            lock (preparedSessions)
            {
                try
                {
                    // Keeps the local time of the first preparation. A repeated notification
                    // throws on the existing key, and the earlier time stays.
                    preparedSessions.Add(sessionId, DateTime.Now);
                }
                catch (System.ArgumentException)
                {
                    Cdf.Trace.TraceMsg("Duplicate session preparation notifications received for {0}", sessionId);
                }
            }
            Cdf.Trace.TraceEntryExit("LogonTimings.PrepareSession exit");
        }

        /// <summary>
        /// Ties a session to the timings for its user, adopting an unattached object with the same
        /// SID or creating a new one.
        /// </summary>
        internal static void AddSession(string sessionId, String userSid, UInt32 sessionNumber)
        {
            Cdf.Trace.TraceEntryExit("LogonTimings.AddSession {0} entry", sessionId);
            // Locks nest in one order throughout: allTimings, then sessions or incompleteTimings,
            // then preparedSessions. New code must keep this order.
            lock (allTimings)
            {
                // See if any existing timings will apply to this new session
                LogonTimings timings = allTimings.Find(t => t.sid == userSid && t.SessionId == null);
                // Adoption example: a profile-load record for SID S arrives before the session is
                // announced, so UpdateLogonTimingsForSid creates an object with sid S and no
                // SessionId. AddSession for S then finds that object here and only fills in the
                // session fields, keeping the timestamps already set.
                if (timings == null)
                {
                    Cdf.Trace.TraceMsg("Adding new logon timings object for session {0}", sessionId);
                    timings = new LogonTimings { SessionId = sessionId, sid = userSid, sessionNumber = sessionNumber };
                    allTimings.Add(timings);
                    // sessionId must not already be registered, because Dictionary.Add throws
                    // ArgumentException on a duplicate key.
                    lock (sessions) { sessions.Add(sessionId, timings); }

                    // If this is the only incomplete object, this call enables the watchers and
                    // uses this session's preparation time as the backlog start.
                    AddToIncompleteList(timings);
                }
                else
                {
                    Cdf.Trace.TraceMsg("Updating existing timings object with session ID {0}", sessionId);
                    timings.SessionId = sessionId;
                    timings.sessionNumber = sessionNumber;
                    // The adopted object went into incompleteTimings when it was created, so it is
                    // not added again here.
                    lock (sessions) { sessions.Add(sessionId, timings); }
                }
                // Runs after AddToIncompleteList so that StartWatchingEventLogs can still read the
                // preparation time.
                RemovePreparationTime(sessionId);
            }
            Cdf.Trace.TraceEntryExit("LogonTimings.AddSession exit");
        }

        internal static void RemoveSession(string sessionId)
        {
            Cdf.Trace.TraceEntryExit("LogonTimings.RemoveSession for session {0} entry", sessionId);
            lock (allTimings)
            {
                // Runs first so the watchers stop when no other logon is pending. The watchers are
                // stopped whenever the list ends up empty, even if nothing was removed.
                RemoveSessionFromIncompleteList(sessionId);
                lock (sessions) { sessions.Remove(sessionId); }
                // Only objects carrying this SessionId are removed; objects never adopted by a
                // session stay in allTimings.
                allTimings.RemoveAll(t => t.SessionId == sessionId);
            }
            Cdf.Trace.TraceEntryExit("LogonTimings.RemoveSession exit");
        }

        private static void AddToIncompleteList(LogonTimings timings)
        {
            lock (incompleteTimings)
            {
                incompleteTimings.Add(timings);
                // Only the change from empty to one object starts the watchers; later additions
                // rely on them already running.
                if (incompleteTimings.Count == 1)
                {
                    // First incomplete timing - start watching event logs
                    StartWatchingEventLogs(timings);
                }
            }
        }

        private static void RemoveFromIncompleteList(LogonTimings timings)
        {
            lock (incompleteTimings)
            {
                // List.Remove ignores an object that is not present, so the count then stays the
                // same.
                incompleteTimings.Remove(timings);
                if (incompleteTimings.Count == 0)
                {
                    // No remaining incomplete timings - stop watching event logs
                    StopWatchingEventLogs();
                }
            }
        }

        private static void RemoveSessionFromIncompleteList(string sessionId)
        {
            lock (incompleteTimings)
            {
                incompleteTimings.RemoveAll(t => t.SessionId == sessionId);
                if (incompleteTimings.Count == 0)
                {
                    // No remaining incomplete timings - stop watching event logs
                    StopWatchingEventLogs();
                }
            }
        }

        /// <summary>
        /// Turns on each watcher and then replays that log's recent records through the same
        /// handler the watcher uses.
        /// </summary>
        private static void StartWatchingEventLogs(LogonTimings timings)
        {
            // Null when the object has no SessionId yet, or when its session had no recorded
            // preparation. ReadRecentEvents then falls back to the last ten seconds.
            DateTime? timeToStartReading = PreparationTime(timings.SessionId);

            // Start watching event logs, and check for recent events as a late start can end up missing some of them
            Cdf.Trace.TraceMsg("Enabling GPO Log watcher");
            // Enabling before the backlog read leaves no gap. A record written in between may
            // reach a handler twice, so the lookups in UpdateLogonTimingsForSid also accept an
            // object whose field already holds that exact time.
            groupPolicyWatcher.Enabled = true;                  // Just started to watch log
            ReadRecentEvents("Microsoft-Windows-GroupPolicy/Operational", new LogonEventHandler(HandleGroupPolicyEvent), timeToStartReading);

            Cdf.Trace.TraceMsg("Enabling User Profile Service Log watcher");
            userProfileServiceWatcher.Enabled = true;           // Just started to watch log
            ReadRecentEvents("Microsoft-Windows-User Profile Service/Operational", new LogonEventHandler(HandleUserProfileServiceEvent), timeToStartReading);

            Cdf.Trace.TraceMsg("Enabling UPM Log watcher");
            upmWatcher.Enabled = true;                       // Just started to watch log
            // Uses the same provider filter as upmWatcher, so the backlog holds only records from
            // the provider named in upmEventSource.
            ReadRecentEvents("Application", new LogonEventHandler(HandleUpmEvent), timeToStartReading, upmEventSource);
        }

        /// <summary>
        /// Common shape of the three Handle methods, so one backlog reader serves every log.
        /// </summary>
        private delegate void LogonEventHandler(EventRecord eventRecord);

        private static void ReadRecentEvents(string logName, LogonEventHandler handler, DateTime? earliestTimeToRead, string eventQuery = null)
        {
            EventLogQuery query = new EventLogQuery(logName, PathType.LogName, eventQuery);
            // Reads newest first, so the loop can stop at the first record older than the cutoff
            // instead of scanning the whole log.
            query.ReverseDirection = true;
            using (EventLogReader reader = new EventLogReader(query))
            {
                // Example: with no preparation time and the clock at 10:00:30, records back to
                // 10:00:20 are replayed.
                if (!earliestTimeToRead.HasValue)
                {
                    // No preparation time known - read recent events only
                    earliestTimeToRead = DateTime.Now.AddSeconds(-10.0);
                }
                EventRecord e;
                // A record with no TimeCreated makes the lifted comparison false, which also ends
                // the loop. This loop does not dispose the records it passes to the handler.
                while ((e = reader.ReadEvent()) != null && e.TimeCreated >= earliestTimeToRead)
                {
                    handler(e);
                }
            }
        }

        private static void StopWatchingEventLogs()
        {
            // The watchers stay subscribed and are only disabled, so StartWatchingEventLogs can
            // enable them again.
            groupPolicyWatcher.Enabled = userProfileServiceWatcher.Enabled = upmWatcher.Enabled = false;
        }

        /// <summary>
        /// IDs in this block and the logon-script block are handled from the GroupPolicy log. The
        /// profile IDs come from the User Profile Service log, and the rest come from the
        /// provider-filtered Application log.
        /// </summary>
        const int GROUP_POLICY_BEGIN_EVENT = 4001;
        const int GROUP_POLICY_END_WARNING_EVENT = 6001;
        const int GROUP_POLICY_END_ERROR_EVENT = 7001;
        const int GROUP_POLICY_END_SUCCESS_EVENT = 8001;

        const int LOGON_SCRIPT_BEGIN_EVENT = 4018;
        const int LOGON_SCRIPT_END_SUCCESS_EVENT = 5018;
        const int LOGON_SCRIPT_END_WARNING_EVENT = 6018;
        const int LOGON_SCRIPT_END_ERROR_EVENT = 7018;

        const int USER_PROFILE_BEGIN_EVENT = 1;
        const int USER_PROFILE_END_EVENT = 2;

        const int DESKTOP_READY_EVENT = 1000;

        const int USERINIT_BEGIN_EVENT = 1001;
        const int SHELL_BEGIN_EVENT = 1002;

        const int UPM_START_EVENT = 10;

        /// <summary>
        /// Watcher callbacks hand off to the same handlers the backlog read uses, so live and
        /// replayed records follow one path.
        /// </summary>
        private static void GroupPolicyEventWritten(object sender, EventRecordWrittenEventArgs args)
        {
            HandleGroupPolicyEvent(args.EventRecord);
        }

        private static void UserProfileServiceEventWritten(object sender, EventRecordWrittenEventArgs args)
        {
            HandleUserProfileServiceEvent(args.EventRecord);
        }

        private static void UpmEventWritten(object sender, EventRecordWrittenEventArgs args)
        {
            HandleUpmEvent(args.EventRecord);
        }

        private static void HandleGroupPolicyEvent(EventRecord eventRecord)
        {
            // The property selection below needs an EventLogRecord, so other record types are
            // skipped.
            EventLogRecord logRecord = eventRecord as EventLogRecord;
            if (logRecord == null)
            {
                Cdf.Trace.TraceMsg("Group policy event is not an EventLogRecord");
                return;
            }

            try
            {
                Cdf.Trace.TraceMsg9("Group policy event ID {0} received", eventRecord.Id);
                
                string userName;
                switch (eventRecord.Id)
                {
                    case GROUP_POLICY_BEGIN_EVENT:
                    case GROUP_POLICY_END_WARNING_EVENT:
                    case GROUP_POLICY_END_ERROR_EVENT:
                    case GROUP_POLICY_END_SUCCESS_EVENT:
                        // Policy records name the user by SAM name, which
                        // QueueLogonTimingsUpdateForUserName turns into a SID before queueing.
                        userName = GetSamNameFromEvent(logRecord);
                        if (userName == null)
                        {
                            Cdf.Trace.TraceMsg("Couldn't extract SAM name from event {0}", eventRecord.Id);
                            break;
                        }

                        Cdf.Trace.TraceMsg("Group policy event id {0}, SAM name {1}", eventRecord.Id, userName);
                        QueueLogonTimingsUpdateForUserName(userName, logRecord);
                        break;

                    case LOGON_SCRIPT_BEGIN_EVENT:
                    case LOGON_SCRIPT_END_SUCCESS_EVENT:
                    case LOGON_SCRIPT_END_WARNING_EVENT:
                    case LOGON_SCRIPT_END_ERROR_EVENT:
                        // A missing or uncastable field yields UInt32.MaxValue, which never equals
                        // 1, so such records are ignored.
                        uint scriptType = GetScriptTypeFromEvent(logRecord);
                        Cdf.Trace.TraceMsg("Group policy event id {0}, script type {1}", eventRecord.Id, scriptType);
                        if (scriptType == 1)    // User logon script (as opposed to startup/shutdown/logoff script)
                        {
                            userName = GetSamNameFromEvent(logRecord);
                            if (userName == null)
                            {
                                Cdf.Trace.TraceMsg("Couldn't extract SAM name from event {0}", eventRecord.Id);
                                break;
                            }

                            Cdf.Trace.TraceMsg("Group policy event id {0}, SAM name {1}", eventRecord.Id, userName);
                            QueueLogonTimingsUpdateForUserName(userName, logRecord);
                        }
                        break;
                }
            }
            catch (EventLogException ex)
            {
                Cdf.Trace.TraceMsg("Exception in EventLogRecord: {0}", ex.Message);
                // The record was not queued on this path, so it is disposed here.
                logRecord.Dispose();
            }
        }

        private static void HandleUserProfileServiceEvent(EventRecord eventRecord)
        {
            EventLogRecord logRecord = eventRecord as EventLogRecord;
            if (logRecord == null)
            {
                Cdf.Trace.TraceMsg("User Profile Service event is not an EventLogRecord");
                return;
            }

            try
            {
                Cdf.Trace.TraceMsg9("User profile service event received: {0}", eventRecord.Id);
                
                switch (eventRecord.Id)
                {
                    case USER_PROFILE_BEGIN_EVENT:
                    case USER_PROFILE_END_EVENT:
                        // Profile records identify the user by the System/Security UserID
                        // attribute, so no name lookup is needed.
                        SecurityIdentifier sid = GetSidFromEvent(logRecord);
                        Cdf.Trace.TraceMsg("User Profile Service event id {0}, SID {1}", eventRecord.Id, sid);
                        if (sid == null)
                        {
                            Cdf.Trace.TraceMsg("Couldn't extract SID from event {0}", eventRecord.Id);
                            break;
                        }
                        QueueLogonTimingsUpdateForSid(sid, logRecord);
                        break;
                }
            }
            catch (EventLogException ex)
            {
                Cdf.Trace.TraceMsg("Exception in EventLogRecord: {0}", ex.Message);
                logRecord.Dispose();
            }
        }

        private static void HandleUpmEvent(EventRecord eventRecord)
        {
            Cdf.Trace.TraceMsg9("UpmEventWritten entry");
            
            EventLogRecord logRecord = eventRecord as EventLogRecord;
            if (logRecord == null)
            {
                Cdf.Trace.TraceMsg("UPM event is not an EventLogRecord");
                return;
            }

            try
            {
                switch (logRecord.Id)
                {
                    case DESKTOP_READY_EVENT:
                        Cdf.Trace.TraceMsg("HandleUpmEvent found a desktop ready event");
                        uint eventSessionNumber = 0;
                        bool gotSessionNumber = false;
                        // Desktop-ready records are keyed by the session number in their binary
                        // data. UpdateDesktopReadyTimeForSession matches that number against the
                        // numbers set by AddSession.
                        GetSessionNumberFromEvent(logRecord, out eventSessionNumber, out gotSessionNumber);
                        if (gotSessionNumber) 
                        {
                            Cdf.Trace.TraceMsg("HandleUpmEvent updating DesktopReady time for session {0} for UPM-1502 at {1}", eventSessionNumber,DateTime.UtcNow);
                            QueueDesktopReadyTimeUpdateForSession(eventSessionNumber, logRecord);
                        }
                        else
                        {
                            Cdf.Trace.TraceErr("for UPM-1502 HandleUpmEvent updating DesktopReady time faile to get event at {0}", DateTime.UtcNow);
                        }
                        break;

                    case UPM_START_EVENT:
                        Cdf.Trace.TraceMsg("HandleUpmEvent found a UPM Start event");
                        // The UPM start record holds the user name as the first of its two data
                        // strings.
                        string userName = GetSamNameFromUPMStartEvent(logRecord);
                        if (userName == null)
                        {
                            Cdf.Trace.TraceMsg("Couldn't extract SAM name from event {0}", eventRecord.Id);
                            break;
                        }
                        Cdf.Trace.TraceMsg("UPM Start event id {0}, SAM name {1}", eventRecord.Id, userName);
                        QueueLogonTimingsUpdateForUserName(userName, logRecord);
                        break;

                    case USERINIT_BEGIN_EVENT:
                    case SHELL_BEGIN_EVENT:
                        Cdf.Trace.TraceMsg("HandleUpmEvent found a Userinit/Shell Start event");
                        DateTime eventTimestamp = DateTime.MinValue;
                        SecurityIdentifier SID = null;
                        // Parsed here only to check the record. UpdateLogonTimingsForSid parses it
                        // again to obtain the timestamp.
                        GetDateTimeFromUserinitShellEvents(logRecord, out eventTimestamp, out SID);
                        // Both values must parse. A valid SID with an unparseable timestamp leaves
                        // eventTimestamp at MinValue, and the record is not queued.
                        if ( (SID != null) && (eventTimestamp != DateTime.MinValue) )
                        {
                            QueueLogonTimingsUpdateForSid(SID, logRecord);
                        }
                        break;

                }
            }
            catch (EventLogException ex)
            {
                Cdf.Trace.TraceMsg("Exception in EventLogRecord: {0}", ex.Message);
                logRecord.Dispose();
            }

            Cdf.Trace.TraceEntryExit9("UpmEventWritten exit");
        }

        private static string GetSamNameFromEvent(EventLogRecord logRecord)
        {
            // Exactly one match is required. Zero or several matches return null, and a non-string
            // value also gives null through the as cast.
            string[] xpath = { "Event/EventData/Data[@Name='PrincipalSamName']" };
            IList<object> properties = null;

            using (EventLogPropertySelector propertySelector = new EventLogPropertySelector(xpath))
            {
                properties = logRecord.GetPropertyValues(propertySelector);
            }

            if (properties.Count != 1)
            {
                Cdf.Trace.TraceMsg("GetSamNameFromEvent found {0} SAM names instead of 1", properties.Count);
                return null;
            }

            Cdf.Trace.TraceMsg9("GetSamNameFromEvent found property type {0}, value {1}", properties[0].GetType(), properties[0]);
            return properties[0] as string;
        }

        private static uint GetScriptTypeFromEvent(EventLogRecord logRecord)
        {
            string[] xpath = { "Event/EventData/Data[@Name='ScriptType']" };
            IList<object> properties = null;

            using (EventLogPropertySelector propertySelector = new EventLogPropertySelector(xpath))
            {
                properties = logRecord.GetPropertyValues(propertySelector);
            }

            if (properties.Count != 1)
            {
                Cdf.Trace.TraceMsg9("GetSamNameFromEvent found {0} script types instead of 1", properties.Count);
                // UInt32.MaxValue is the not-found result.
                return UInt32.MaxValue;
            }

            try
            {
                // Unboxing requires the boxed value to be exactly uint. Any other numeric type
                // throws InvalidCastException and gives the same not-found result.
                return (uint)properties[0];
            }
            catch (InvalidCastException ex)
            {
                Cdf.Trace.TraceMsg("GetScriptTypeFromEvent failed, ex {0}", ex);
                return UInt32.MaxValue;
            }
        }

        private static SecurityIdentifier GetSidFromEvent(EventLogRecord logRecord)
        {
            string[] xpath = { "Event/System/Security/@UserID" };
            IList<object> properties = null;

            using (EventLogPropertySelector propertySelector = new EventLogPropertySelector(xpath))
            {
                properties = logRecord.GetPropertyValues(propertySelector);
            }

            if (properties.Count != 1)
            {
                Cdf.Trace.TraceMsg("GetSidFromEvent found {0} SIDs instead of 1", properties.Count);
                return null;
            }

            Cdf.Trace.TraceMsg9("GetSidFromEvent found property type {0}, value {1}", properties[0].GetType(), properties[0]);
            // Null when the attribute holds something other than a SecurityIdentifier.
            return properties[0] as SecurityIdentifier;
        }

        private static void GetSessionNumberFromEvent(EventLogRecord logRecord, out UInt32 sessionNumber, out bool succeeded)
        {
            succeeded = false;
            // Both outputs start at failure, so every early return reports failure.
            sessionNumber = UInt32.MaxValue;
            string[] xpath = { "Event/EventData/Binary" };
            IList<object> properties = null;

            using (EventLogPropertySelector propertySelector = new EventLogPropertySelector(xpath))
            {
                properties = logRecord.GetPropertyValues(propertySelector);
            }

            if (properties.Count != 1)
            {
                Cdf.Trace.TraceMsg("GetSessionNumberFromEvent found {0} event data entries instead of 1", properties.Count);
                return;
            }

            try
            {
                byte[] bytes = (byte[])properties[0];
                // Reads the first four bytes in the machine's byte order. A null or shorter array,
                // or a value that is not byte[], throws and is caught, leaving succeeded false.
                sessionNumber = BitConverter.ToUInt32(bytes, 0);
                succeeded = true;
            }
            catch(Exception ex)
            {
                Cdf.Trace.TraceMsg("GetSessionNumberFromEvent failed, error{0}\n", ex);
            }
            return;
        }

        private static string GetSamNameFromUPMStartEvent(EventLogRecord logRecord)
        {
            string[] xpath = { "Event/EventData/Data" };
            IList<object> properties = null;

            using (EventLogPropertySelector propertySelector = new EventLogPropertySelector(xpath))
            {
                properties = logRecord.GetPropertyValues(propertySelector);
            }

            try
            {
                // The Data elements are expected as a single string array. An empty result or a
                // different type throws and is caught below, returning null.
                string[] propertiesList = (string[])properties[0];
                if (propertiesList.Length != 2)
                {
                    Cdf.Trace.TraceMsg("GetUserNameFromUPMStartEvent found {0} properties instead of 2.", propertiesList.Length);
                    return null;
                }
                Cdf.Trace.TraceMsg9("GetSamNameFromEvent found property type {0}, value {1}", properties[0].GetType(), properties[0]);
                return propertiesList[0];
            }
            catch (Exception ex)
            {
                Cdf.Trace.TraceMsg("GetUserNameFromUPMStartEvent failed with exception {0}\n", ex);
            }
            return null;
        }

        private static void GetDateTimeFromUserinitShellEvents(EventLogRecord logRecord, out DateTime eventTimeStamp, out SecurityIdentifier userSID)
        {
            userSID = null;
            eventTimeStamp = DateTime.MinValue;
            // Two-digit month, day and year, then 24-hour time with four fraction digits.
            string dateFormat = "MM-dd-yy HH:mm:ss.ffff";
            string[] xpath = { "Event/EventData/Data" };
            IList<object> properties = null;

            using (EventLogPropertySelector propertySelector = new EventLogPropertySelector(xpath))
            {
                properties = logRecord.GetPropertyValues(propertySelector);
            }
            try
            {
                string[] propertiesList = (string[])properties[0];
                if (propertiesList.Length != 2)
                {
                    Cdf.Trace.TraceMsg("GetDateTimeFromUserinitShellEvents found {0} properties instead of 2.", propertiesList.Length);
                    return;
                }

                // An invalid SID string throws before the timestamp is parsed, leaving both
                // outputs at their defaults.
                userSID = new SecurityIdentifier(propertiesList[0]);

                // If only this parse fails, userSID is already set while eventTimeStamp stays
                // MinValue.
                eventTimeStamp = DateTime.ParseExact(propertiesList[1], dateFormat, null, System.Globalization.DateTimeStyles.None);
                // SpecifyKind only relabels the parsed clock time as UTC; it does not shift it.
                eventTimeStamp = DateTime.SpecifyKind(eventTimeStamp, DateTimeKind.Utc);

                Cdf.Trace.TraceMsg("SID for userinit/shell event is {0} and timestamp is {1}", propertiesList[0], eventTimeStamp.ToString());
            }
            catch (Exception ex)
            {
                Cdf.Trace.TraceMsg("GetDateTimeFromUserinitShellEvents failed with exception {0}\n", ex);
            }
        }

        /// <summary>
        /// Joins name-keyed records to the SID path.
        /// </summary>
        private static void QueueLogonTimingsUpdateForUserName(string userName, EventLogRecord logRecord)
        {
            SecurityIdentifier userSid;

            try
            {
                // Translate resolves the account through Windows. An unmapped or unresolvable name
                // throws, and the record is dropped.
                userSid = (SecurityIdentifier)new NTAccount(userName).Translate(typeof(SecurityIdentifier));
            }
            catch (Exception ex)
            {
                Cdf.Trace.TraceMsg("Failed to lookup SID for user {0}, error\n{1}", userName, ex);
                // No work item will receive the record on this path, so it is disposed here.
                logRecord.Dispose();
                return;
            }

            QueueLogonTimingsUpdateForSid(userSid, logRecord);
        }

        /// <summary>
        /// Carries the SID and the record into the work item, whose callback accepts a single
        /// object state argument.
        /// </summary>
        private class SidEventPair
        {
            internal SecurityIdentifier sid;
            internal EventLogRecord logRecord;
        }

        private static void QueueLogonTimingsUpdateForSid(SecurityIdentifier userSid, EventLogRecord logRecord)
        {
            SidEventPair sidAndEvent = new SidEventPair();
            sidAndEvent.sid = userSid;
            sidAndEvent.logRecord = logRecord;
            // On its normal paths, the work item disposes the record after using it.
            ThreadPool.QueueUserWorkItem(UpdateLogonTimingsForSid, sidAndEvent);
        }

        /// <summary>
        /// Counterpart of SidEventPair for desktop-ready records, which are keyed by session
        /// number.
        /// </summary>
        private class SessionNumberEventPair
        {
            internal uint sessionNumber;
            internal EventLogRecord logRecord;
        }

        /// <summary>
        /// Runs on the thread pool. It picks the object this record belongs to, stamps one field
        /// and rechecks completeness, all under the allTimings lock so concurrent work items and
        /// AddSession see consistent objects.
        /// </summary>
        private static void UpdateLogonTimingsForSid(object sidAndEvent)
        {
            try
            {
                SidEventPair sidEventPair = (SidEventPair)sidAndEvent;
                string sidString = sidEventPair.sid.ToString();
                EventLogRecord logRecord = sidEventPair.logRecord;
                Cdf.Trace.TraceEntryExit("UpdateLogonTimingsForSid event ID {0} sid {1}", logRecord.Id, sidString);

                if (!logRecord.TimeCreated.HasValue)
                {
                    Cdf.Trace.TraceMsg("Log record has a null time created");
                    logRecord.Dispose();
                    return;
                }

                // Normalised to UTC so it compares on the same scale as the stored fields.
                DateTime utcTimeCreated = logRecord.TimeCreated.Value.ToUniversalTime();
                
                SecurityIdentifier SID;

                LogonTimings timings = null;
                lock (allTimings)
                {
                    // Each lookup takes the first object for this SID whose target field is empty
                    // or already holds this exact time. Example: a user whose earlier logon object
                    // has ProfileLoadStart set to an older time gets no match for a new
                    // profile-begin record, so a fresh object is created below.
                    switch (logRecord.Id)
                    {
                        case GROUP_POLICY_BEGIN_EVENT:
                            // See if any existing timings will apply to this update
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.GroupPolicyStart == DateTime.MinValue || t.GroupPolicyStart == utcTimeCreated));
                            break;

                        case GROUP_POLICY_END_WARNING_EVENT:
                        case GROUP_POLICY_END_ERROR_EVENT:
                        case GROUP_POLICY_END_SUCCESS_EVENT:
                            // See if any existing timings will apply to this update
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.GroupPolicyComplete == DateTime.MinValue || t.GroupPolicyComplete == utcTimeCreated));
                            break;

                        case LOGON_SCRIPT_BEGIN_EVENT:
                            // See if any existing timings will apply to this update
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.LogonScriptsStart == DateTime.MinValue || t.LogonScriptsStart == utcTimeCreated));
                            break;

                        case LOGON_SCRIPT_END_SUCCESS_EVENT:
                        case LOGON_SCRIPT_END_WARNING_EVENT:
                        case LOGON_SCRIPT_END_ERROR_EVENT:
                            // See if any existing timings will apply to this update
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.LogonScriptsComplete == DateTime.MinValue || t.LogonScriptsComplete == utcTimeCreated));
                            break;

                        case USER_PROFILE_BEGIN_EVENT:
                            // See if any existing timings will apply to this update
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.ProfileLoadStart == DateTime.MinValue || t.ProfileLoadStart == utcTimeCreated));
                            break;

                        case USER_PROFILE_END_EVENT:
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.ProfileLoaded == DateTime.MinValue || t.ProfileLoaded == utcTimeCreated));
                            if (timings == null)
                            {
                                if (allTimings.Find(t => t.sid == sidString) != null)
                                {
                                    Cdf.Trace.TraceErr("session number for ProfileLoaded is available yet the existant timing not right for for UPM-1502 time stamp is {0} and input time is {1}", DateTime.UtcNow, utcTimeCreated);
                                }
                            }
                            break;

                        case USERINIT_BEGIN_EVENT:
                            // Userinit and shell times come from the record's data and replace
                            // utcTimeCreated. HandleUpmEvent queued the record only after this
                            // same parse succeeded.
                            GetDateTimeFromUserinitShellEvents(logRecord, out utcTimeCreated, out SID);
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.UserInitStart == DateTime.MinValue || t.UserInitStart == utcTimeCreated));
                            break;

                        case SHELL_BEGIN_EVENT:
                            GetDateTimeFromUserinitShellEvents(logRecord, out utcTimeCreated, out SID);
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.UserInitComplete == DateTime.MinValue || t.UserInitComplete == utcTimeCreated));
                            break;

                        case UPM_START_EVENT:
                            timings = allTimings.Find(t => t.sid == sidString &&
                                                            (t.UPMStart == DateTime.MinValue || t.UPMStart == utcTimeCreated));
                            break;

                        // Unknown IDs return without touching any object.
                        default:
                            Cdf.Trace.TraceMsg("Unexpected event ID {0} in UpdateLogonTimings", logRecord.Id);
                            return;
                    }

                    if (timings == null)
                    {
                        // Policy is also applied outside a logon (a background refresh, the
                        // computer's own policy), so a policy event alone starts no timings.
                        if (logRecord.Id == GROUP_POLICY_BEGIN_EVENT || logRecord.Id == GROUP_POLICY_END_WARNING_EVENT ||
                            logRecord.Id == GROUP_POLICY_END_ERROR_EVENT || logRecord.Id == GROUP_POLICY_END_SUCCESS_EVENT)
                        {
                            Cdf.Trace.TraceMsg("No logon timings await group policy event {0}", logRecord.Id);
                            logRecord.Dispose();
                            return;
                        }

                        Cdf.Trace.TraceMsg("Creating a new LogonTimings object with no matching session ID yet");
                        // An object created from an event has no SessionId and a sessionNumber of
                        // UInt32.MaxValue until AddSession adopts it by SID. Until then WMI cannot
                        // see it and desktop-ready records cannot match it.
                        timings = new LogonTimings { sid = sidString, sessionNumber = UInt32.MaxValue };
                        allTimings.Add(timings);
                        // Can start the watchers with a ten-second backlog, because
                        // PreparationTime returns null for the missing SessionId.
                        AddToIncompleteList(timings);
                    }

                    Cdf.Trace.TraceMsg("Updating logon timestamp for session ID {0}, number {1}", timings.SessionId, timings.sessionNumber);
                    switch (logRecord.Id)
                    {
                        case GROUP_POLICY_BEGIN_EVENT:
                            timings.GroupPolicyStart = utcTimeCreated;
                            break;

                        case GROUP_POLICY_END_WARNING_EVENT:
                        case GROUP_POLICY_END_ERROR_EVENT:
                        case GROUP_POLICY_END_SUCCESS_EVENT:
                            timings.GroupPolicyComplete = utcTimeCreated;
                            break;

                        case LOGON_SCRIPT_BEGIN_EVENT:
                            timings.LogonScriptsStart = utcTimeCreated;
                            break;

                        case LOGON_SCRIPT_END_SUCCESS_EVENT:
                        case LOGON_SCRIPT_END_WARNING_EVENT:
                        case LOGON_SCRIPT_END_ERROR_EVENT:
                            timings.LogonScriptsComplete = utcTimeCreated;
                            break;

                        case USER_PROFILE_BEGIN_EVENT:
                            timings.ProfileLoadStart = utcTimeCreated;
                            break;

                        case USER_PROFILE_END_EVENT:
                            timings.ProfileLoaded = utcTimeCreated;
                            break;

                        case USERINIT_BEGIN_EVENT:
                            timings.UserInitStart = utcTimeCreated;
                            break;

                        case SHELL_BEGIN_EVENT:
                            timings.UserInitComplete = utcTimeCreated;
                            break;

                        case UPM_START_EVENT:
                            timings.UPMStart = utcTimeCreated;
                            break;
    
                    }

                    // Completion may drop the object from incompleteTimings and stop the watchers
                    // if it was the last incomplete one.
                    CheckIfTimingsComplete(timings);
                }

                logRecord.Dispose();

                Cdf.Trace.TraceEntryExit("UpdateLogonTimingsForSid exit");
            }
            catch (Exception excep)
            {
                // Every exception in the work item is caught here, because an exception escaping a
                // thread-pool callback would end the process.
                Cdf.Trace.TraceErr("An unexpected exception occured: " + excep.Message + ". StackTrace: " + excep.StackTrace);
            }
        }

        private static void QueueDesktopReadyTimeUpdateForSession(UInt32 sessionNo, EventLogRecord logRecord)
        {
            SessionNumberEventPair sessionEventPair = new SessionNumberEventPair();
            sessionEventPair.sessionNumber = sessionNo;
            sessionEventPair.logRecord = logRecord;
            ThreadPool.QueueUserWorkItem(UpdateDesktopReadyTimeForSession, sessionEventPair);
        }

        /// <summary>
        /// Matches by session number rather than SID. Only objects adopted by AddSession, whose
        /// number is no longer UInt32.MaxValue, can receive a desktop-ready time.
        /// </summary>
        private static void UpdateDesktopReadyTimeForSession(object sessionAndEvent)
        {
            try
            {
                SessionNumberEventPair sessionEventPair = (SessionNumberEventPair)sessionAndEvent;
                UInt32 sessionNumber = sessionEventPair.sessionNumber;
                EventLogRecord logRecord = sessionEventPair.logRecord;

                if (!logRecord.TimeCreated.HasValue)
                {
                    logRecord.Dispose();
                    Cdf.Trace.TraceErr("Log record has a null time created for for UPM-1502 time stamp is {0}", DateTime.UtcNow);
                    return;
                }

                DateTime utcTimeCreated = logRecord.TimeCreated.Value.ToUniversalTime();

                lock (allTimings)
                {
                    LogonTimings timings = allTimings.Find(t => t.sessionNumber == sessionNumber &&
                                                            (t.DesktopReady == DateTime.MinValue || t.DesktopReady == utcTimeCreated));

                    if (timings != null)
                    {
                        // Stored one second after the record time, so a record at 09:15:00 UTC
                        // gives a field reading 09:15:01.
                        timings.DesktopReady = utcTimeCreated.AddSeconds(1.0);
                        // Only traced; the stored value is kept either way. While ProfileLoaded is
                        // still MinValue this condition is always true.
                        if (timings.DesktopReady > (timings.ProfileLoaded + TimeSpan.FromHours(1.0)))
                        {
                            Cdf.Trace.TraceErr("for UPM-1502 DesktopReady is more than 1 hour from ProfileLoaded as {0} ", timings.DesktopReady - timings.ProfileLoaded);
                        }
                        // Desktop ready event arrived after other logon events
                        CheckIfTimingsComplete(timings);
                    }
                    else
                    {
                        // Traced when an object for the session exists but its DesktopReady
                        // already holds a different time; the record is then dropped.
                        if (allTimings.Find(t => t.sessionNumber == sessionNumber) != null)
                        {
                            Cdf.Trace.TraceErr("session number is available yet the existant timing not right for for UPM-1502 time stamp is {0} and input time is {1}", DateTime.UtcNow, utcTimeCreated);
                        }
                    }
                }

                logRecord.Dispose();
            }
            catch (Exception excep)
            {
                Cdf.Trace.TraceErr("An unexpected exception occured: " + excep.Message + ". StackTrace: " + excep.StackTrace);
            }
        }

        private static void CheckIfTimingsComplete(LogonTimings timings)
        {
            // Nine milestones are required, and UPMStart is not among them. A completed object
            // stays in allTimings and sessions until RemoveSession.
            if (timings.GroupPolicyStart != DateTime.MinValue &&
                timings.GroupPolicyComplete != DateTime.MinValue &&
                timings.LogonScriptsStart != DateTime.MinValue &&
                timings.LogonScriptsComplete != DateTime.MinValue &&
                timings.ProfileLoaded != DateTime.MinValue &&
                timings.ProfileLoadStart != DateTime.MinValue &&
                timings.DesktopReady != DateTime.MinValue &&
                timings.UserInitStart != DateTime.MinValue &&
                timings.UserInitComplete != DateTime.MinValue)
            {
                Cdf.Trace.TraceMsg("Logon timings for session {0} are complete", timings.SessionId);
                // A repeated record can reach this call again. Remove then finds nothing, though
                // an empty list still disables the watchers again.
                RemoveFromIncompleteList(timings);
            }
        }

        /// <summary>
        /// Serves only as the lower bound of the backlog read; a null sessionId skips the lookup.
        /// </summary>
        private static DateTime? PreparationTime(string sessionId)
        {
            Cdf.Trace.TraceEntryExit("PreparationTime for session {0}", sessionId);
            if (sessionId != null)
            {
                lock (preparedSessions)
                {
                    DateTime preparationTime;
                    if (preparedSessions.TryGetValue(sessionId, out preparationTime))
                    {
                        Cdf.Trace.TraceEntryExit("PreparationTime returning {0}", preparationTime);
                        return preparationTime;
                    }
                }
            }

            Cdf.Trace.TraceEntryExit("PreparationTime returning null");
            return null;
        }

        private static void RemovePreparationTime(String sessionId) 
        {
            Cdf.Trace.TraceEntryExit("RemovePreparationTime for session {0}", sessionId);
            lock (preparedSessions)
            {
                // Dictionary.Remove ignores a missing key.
                preparedSessions.Remove(sessionId);
            }
            Cdf.Trace.TraceEntryExit("RemovePreparationTime exit");
        }

        /// <summary>
        /// Static field initializers run before this body, so the collections already exist. The
        /// watchers are created disabled with their callbacks wired, and StartWatchingEventLogs
        /// turns them on. The cleanup timer starts at once and fires every ten minutes.
        /// </summary>
        static LogonTimings()
        {
            Cdf.Trace.TraceMsg("LogonTimings Static Constructor: Starting GPO event watcher");

            const string groupPolicyEventLog = "Microsoft-Windows-GroupPolicy/Operational";
            EventLogQuery gpoQuery = new EventLogQuery(groupPolicyEventLog, PathType.LogName);
            groupPolicyWatcher = new EventLogWatcher(gpoQuery);
            groupPolicyWatcher.EventRecordWritten += GroupPolicyEventWritten;

            Cdf.Trace.TraceMsg("LogonTimings Static Constructor: Starting User Profile Service event watcher");

            const string userProfileServiceEventLog = "Microsoft-Windows-User Profile Service/Operational";
            EventLogQuery upsQuery = new EventLogQuery(userProfileServiceEventLog, PathType.LogName);
            userProfileServiceWatcher = new EventLogWatcher(upsQuery);
            userProfileServiceWatcher.EventRecordWritten += UserProfileServiceEventWritten;

            Cdf.Trace.TraceMsg("LogonTimings Static Constructor: Starting Desktop Ready event watcher");

            const string applicationEventLog = "Application";
            // Only Application log events from this provider reach the upm watcher, and the backlog
            // read of Application in StartWatchingEventLogs takes the same filter.
            EventLogQuery upmQuery = new EventLogQuery(applicationEventLog, PathType.LogName, upmEventSource);
            upmWatcher = new EventLogWatcher(upmQuery);
            upmWatcher.EventRecordWritten += UpmEventWritten;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
            // RemoveOldPreparedSessions takes the preparedSessions lock.
            removePreparedSessionsTimer = new System.Timers.Timer(TimeSpan.FromMinutes(10.0).TotalMilliseconds);
            removePreparedSessionsTimer.Elapsed += RemoveOldPreparedSessions;
            removePreparedSessionsTimer.Enabled = true;
        }

        private static void RemoveOldPreparedSessions(object sender, ElapsedEventArgs args)
        {
            Cdf.Trace.TraceEntryExit("RemoveOldPreparedSessions entry");

            lock (preparedSessions)
            {
                // Uses the local clock, matching PrepareSession. With ten-minute ticks an entry
                // lives ten to twenty minutes: one prepared at 10:03 survives the 10:10 tick
                // (cutoff 10:00) and is removed at the 10:20 tick (cutoff 10:10).
                DateTime oldestTimeToKeep = DateTime.Now.AddMinutes(-10.0);
                List<string> sessionsToRemove = new List<string>();

                // Identify sessions that have been prepared for over a certain amount of time. These are
                // sessions which aren't going to result in a user logon because the connection failed.
                foreach (KeyValuePair<string, DateTime> pair in preparedSessions)
                {
                    Cdf.Trace.TraceMsg9("Prepared session {0} time {1}", pair.Key, pair.Value);
                    if (pair.Value <= oldestTimeToKeep)
                    {
                        Cdf.Trace.TraceMsg9("Prepared session {0} is too old - target time", pair.Key, oldestTimeToKeep);
                        sessionsToRemove.Add(pair.Key);
                    }
                }

                // This is a bit boring, but you can't remove map entries while doing an enumeration.
                foreach (string sessionId in sessionsToRemove)
                {
                    Cdf.Trace.TraceMsg9("RemoveOldPreparedSessions removing old record for session {0}", sessionId);
                    preparedSessions.Remove(sessionId);
                }
            }

            Cdf.Trace.TraceEntryExit("RemoveOldPreparedSessions exit");
        }

        /// <summary>
        /// WMI-visible objects by SessionId, always a subset of allTimings.
        /// </summary>
        static readonly IDictionary<string, LogonTimings> sessions = new Dictionary<string, LogonTimings>();
        /// <summary>
        /// Objects still missing a required milestone; whether this list is empty decides whether
        /// the watchers run.
        /// </summary>
        static readonly List<LogonTimings> incompleteTimings = new List<LogonTimings>();
        /// <summary>
        /// Every object, including those not yet tied to a session. Its lock guards all object
        /// fields.
        /// </summary>
        static readonly List<LogonTimings> allTimings = new List<LogonTimings>();
        /// <summary>
        /// Session ID to local preparation time, trimmed by AddSession and by the timer.
        /// </summary>
        static readonly IDictionary<string, DateTime> preparedSessions = new Dictionary<string, DateTime>();

        /// <summary>
        /// XPath filter shared by upmWatcher and the Application backlog read.
        /// </summary>
        const string upmEventSource = "*[System/Provider/@Name='Obrotro Profile Management']";

        static System.Timers.Timer removePreparedSessionsTimer;

        static EventLogWatcher groupPolicyWatcher;
        static EventLogWatcher userProfileServiceWatcher;
        static EventLogWatcher upmWatcher;
    }
}
