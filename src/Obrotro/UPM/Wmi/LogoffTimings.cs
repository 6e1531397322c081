using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Instrumentation;
using System.Timers;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Provide logoff timings to WMI, index is session Id, new instance for each session.
    /// </summary>
    [ManagementEntity(Name = "LogoffTimings")]
    class LogoffTimings
    {
        /// <summary>
        /// Class is present for each UPM session; Session Id included for clarity. 
        /// </summary>
        [ManagementKey]
        public string SessionId { get; private set; }

        [ManagementProbe]
        public DateTime LogoffStart { get; private set; }
        
        [ManagementProbe]
        public DateTime RegistryProcessingStart { get; private set; }

        [ManagementProbe]
        public DateTime RegistryProcessingComplete { get; private set; }

        [ManagementProbe]
        public DateTime FilesystemProcessingStart { get; private set; }

        [ManagementProbe]
        public DateTime FilesystemProcessingComplete { get; private set; }

        [ManagementProbe]
        public DateTime CPSProcessingStart { get; private set; }

        [ManagementProbe]
        public DateTime CPSProcessingComplete { get; private set; }

        [ManagementProbe]
        public DateTime LogoffComplete  { get; private set; }

        /// <summary>
        /// Enumerate all logoff timing records in all sessions.
        /// </summary>
        /// <returns></returns>
        [ManagementEnumerator]
        public static IEnumerable EnumerateLogoffTimings()
        {
            List<LogoffTimings> results;

            lock (sessions)
                results = new List<LogoffTimings>(sessions.Values);

            return results;
        }

        /// <summary>
        /// Get the logoff timings for a session.
        /// </summary>
        /// <param name="id">Session Id to search for</param>
        /// <returns></returns>
        [ManagementBind]
        public static LogoffTimings GetInstance([ManagementName("SessionId")] string id)
        {
            LogoffTimings result;
            lock (sessions)
            {
                sessions.TryGetValue(id, out result);
            }
            return result;
        }

        /// <summary>
        /// WMI telling us about a session that came up.
        /// </summary>
        /// <param name="sessionId">Session Id; used to index instances </param>
        /// <param name="sessionNo">UPM session Number; used to query service</param>
        internal static void AddSession(string sessionId, UInt32 sessionNo)
        {
            lock (sessions)
            {
                LogoffTimings newTimings = new LogoffTimings();
                newTimings.SessionId = sessionId;
                newTimings.sessionNumber = sessionNo;
                // Throws on a duplicate session Id, before the instance is queued for polling.
                sessions.Add(sessionId, newTimings);

                AddToIncompleteList(newTimings);
            }
        }

        /// <summary>
        /// WMI telling us about a session that ended.
        /// </summary>
        /// <param name="sessionId"></param>
        internal static void RemoveSession(string sessionId)
        {
            lock (sessions)
            {
                sessions.Remove(sessionId);
                // Also drops the session from polling so the timer stops once nothing is left to
                // query.
                RemoveFromIncompleteList(sessionId);
            }
        }

        private static void AddToIncompleteList(LogoffTimings timings)
        {
            lock (incompleteTimings)
            {
                incompleteTimings.Add(timings);
                // Enabling the timer starts the five-second countdown; it stops itself at each
                // poll.
                servicePollTimer.Enabled = true;
            }
        }

        private static void RemoveFromIncompleteList(string sessionId)
        {
            lock (incompleteTimings)
            {
                // Disable the timer once nothing remains, so idle providers do not keep polling.
                incompleteTimings.RemoveAll(t => t.SessionId == sessionId);

                // Leave Timer on because we might have another element to check soon
                if (incompleteTimings.Count == 0)
                    servicePollTimer.Enabled = false;
            }
        }

        private static void PollServiceForTimings(object sender, ElapsedEventArgs args)
        {
            Cdf.Trace.TraceEntryExit("PollServiceForTimings running");

            // Get out quickly so we're not holding the list lock over remote calls
            List<LogoffTimings> timingsToQuery;
            
            lock (incompleteTimings)
            {
                // Take the whole list and clear it; each entry that still needs polling is
                // re-added below.
                timingsToQuery = new List<LogoffTimings>(incompleteTimings);
                incompleteTimings.Clear();
                // Stopping the timer prevents overlapping polls while the remote calls below run
                // outside the lock.
                servicePollTimer.Enabled = false;
            }

            foreach(var timings in timingsToQuery)
            {
                UpmCom.UpmProfileTimes logoffTimes;
                UInt32 status;

                try
                {
                    Com.UpmService.QueryLogoffTimes(timings.sessionNumber, out logoffTimes, out status);
                }
                catch (Exception e)
                {
                    // A COM exception means the service is gone (or not responding) so we won't try again
                    Cdf.Trace.TraceMsg("Exception when querying logoff timings for session {0}:\n{1}", timings.SessionId, e);

                    // The failing entry is re-queued but the timer is not re-enabled, so unless
                    // another entry of this batch still needs polling, polling stops until a new
                    // session re-enables the timer.
                    lock (incompleteTimings)
                        incompleteTimings.Add(timings);

                    continue;
                }

                if (status != 0)
                {
                    // If logoff timings are unavailable don't update them
                    Cdf.Trace.TraceMsg("QueryLogoffTimings for session {0} failed, status {1}", timings.SessionId, status);
                }
                else
                {
                    // If it's completed by now, all the timings will be as suggested
                    Cdf.Trace.TraceMsg5("Updating logoff times for session {0}", timings.SessionId);
                    Cdf.Trace.TraceMsg9("  start {0}, CPS {1}, reg {2}, file {3}, end {4}",
                        logoffTimes.Started, logoffTimes.CpsCompleted, logoffTimes.RegistryCompleted, 
                        logoffTimes.FilesyncCompleted, logoffTimes.Completed);

                    timings.LogoffStart = UnixTime.ToDateTime(logoffTimes.Started);

                    // The service reports only completion times; CPS start is taken as logoff
                    // start when CPS ran.
                    if (logoffTimes.CpsCompleted != 0)
                        timings.CPSProcessingStart = timings.LogoffStart;
                    
                    // Zero times become default(DateTime), so unfinished phases read as the
                    // minimum date.
                    timings.CPSProcessingComplete = UnixTime.ToDateTime(logoffTimes.CpsCompleted);
                    
                    if (logoffTimes.RegistryCompleted != 0)
                        timings.RegistryProcessingStart = logoffTimes.CpsCompleted == 0 ? timings.LogoffStart : timings.CPSProcessingComplete;
                    
                    // Filesystem processing is taken to start exactly when registry processing
                    // completes.
                    timings.FilesystemProcessingStart = timings.RegistryProcessingComplete = UnixTime.ToDateTime(logoffTimes.RegistryCompleted);
                    timings.FilesystemProcessingComplete = UnixTime.ToDateTime(logoffTimes.FilesyncCompleted);

                    timings.LogoffComplete = UnixTime.ToDateTime(logoffTimes.Completed);
                }

                // If processing is still incomplete, which can happen if e.g. logoff processing is held up waiting
                // for excessive numbers of files an agent has open, re-add to the list for the next poll.
                // If service reports "unknown session" this means WTS_SESSION_LOGOFF has already completed before 
                // we ever queried it, which is not exactly pleasant since our caller is already gone, but the failure
                // does mean that profile logoff completed normally (but would happen with no logoff WMI timings).
                if (logoffTimes.Completed == 0 && status != 87)
                {
                    Cdf.Trace.TraceMsg5("Logoff timings for session {0} still incomplete", timings.SessionId);

                    lock (incompleteTimings)
                    {
                        incompleteTimings.Add(timings);
                        servicePollTimer.Enabled = true;
                    }
                }
            }
        }

        static LogoffTimings()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so shared state is
            // accessed under locks.
            servicePollTimer = new System.Timers.Timer(POLL_INTERVAL_MS);
            servicePollTimer.Elapsed += PollServiceForTimings;
        }

        private uint sessionNumber;

        // The Logoff Timings class definition for WMI is its types plus instances
        // which it uses for session identification. Keep track by indexing with the session Id.
        private static IDictionary<string, LogoffTimings> sessions = new Dictionary<string, LogoffTimings>();

        // Keep track of sessions which have not yet finished processing logoff so we can pick up
        // updated timings from service without repeatedly querying it about sessions (and their logoffs) we've
        // already got final data for.
        private static List<LogoffTimings> incompleteTimings = new List<LogoffTimings>();

        // Timer for incomplete list; set to fairly long interval because it's safest to get timings only
        // after UPM is done (as the timings can be updated during processing) and users won't want to see
        // up-to-the-minute logoff metrics anyway.
        private static System.Timers.Timer servicePollTimer;
        /// <summary>
        /// Five seconds, in milliseconds.
        /// </summary>
        private const double POLL_INTERVAL_MS = 5000;
    }

}
