/*
 * Exposes user-profile resets through WMI and tracks the service tasks they start. AdminProvider
 * registers the Task entity while it lives, and its actions split a "sid,backupPath" string before
 * calling Task.ResetUserProfile. That method asks the UPM service to start a reset and records a
 * Task in a static list, locked on itself. WMI clients enumerate or bind to those tasks by TaskId.
 * Reading IsComplete or Result first calls the refresher, whose callback UpdateStatus queries the
 * service. A static five-minute timer ages tasks out after 30 minutes, refreshing, dropping and
 * cancelling each one.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace Obrotro.UPM.Wmi
{
    public class AdminProvider : IDisposable
    {
        /// <summary>
        /// Registering Task makes it visible to WMI clients until Dispose unregisters it.
        /// </summary>
        public AdminProvider()
        {
            System.Management.Instrumentation.InstrumentationManager.RegisterType(typeof(Task));
        }

        /// <summary>
        /// The split is at the first comma only, so "abc,D:\x,y" gives sid "abc" and backupPath
        /// "D:\x,y".
        /// </summary>
        private void ResetUserProfile(UpmCom.UPM_PROFILE_TYPE profileType, string sidPlusPath)
        {
            int commaIndex = sidPlusPath.IndexOf(',');
            string sid, backupPath;

            if (commaIndex == -1)
            {
                // No backup path specified
                sid = sidPlusPath;
                // A null backupPath is passed to the service as is.
                backupPath = null;
            }
            else
            {
                sid = sidPlusPath.Substring(0, commaIndex);
                // A trailing comma, as in "abc,", yields an empty backup path rather than null.
                backupPath = sidPlusPath.Substring(commaIndex + 1);
            }

            // The returned task ID is dropped here; clients find the task through WMI enumeration
            // or binding.
            Task.ResetUserProfile(profileType, sid, backupPath);
        }

        #region IDisposable methods
        public void Dispose()
        {
            System.Management.Instrumentation.InstrumentationManager.UnregisterType(typeof(Task));
        }
        #endregion

        #region Actions
        public void ResetUpmProfile(string sidPlusPath)
        {
            // The two actions differ only in the profile type passed down.
            ResetUserProfile(UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_UPM_MANAGED, sidPlusPath);
        }

        public void ResetRoamingProfile(string sidPlusPath)
        {
            ResetUserProfile(UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_MS_ROAMING, sidPlusPath);
        }
        #endregion
    }

    [System.Management.Instrumentation.ManagementEntity(Name = "Task")]
    public class Task
    {
        /// <summary>
        /// Private, so instances come only from ResetUserProfile. The start time is what
        /// RemoveOldTasks ages against.
        /// </summary>
        private Task()
        {
            statusRefresher = new LazyRefresher(refreshTimeInSeconds, this.UpdateStatus);
            m_timeStarted = DateTime.UtcNow;
        }

        #region Management Entity Properties
        [System.Management.Instrumentation.ManagementKey]
        public uint TaskId { get; private set; }

        [System.Management.Instrumentation.ManagementProbe]
        public bool IsComplete
        {
            get
            {
                // UpdateStatus leaves the fields unchanged when it fails, so a failed query shows
                // the last value: false here, or null for Result until a result has been fetched.
                statusRefresher.Refresh();
                return m_isComplete;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public string Result
        {
            get
            {
                statusRefresher.Refresh();
                return m_result;
            }
        }
        #endregion

        #region Management Entity Methods
        [System.Management.Instrumentation.ManagementTask]
        public void Cancel()
        {
            Cdf.Trace.TraceEntryExit("Task.Cancel called for task {0}", this.TaskId);

            uint status;

            try
            {
                Com.UpmService.CancelTask(this.TaskId, out status);
                if (status != 0)
                {
                    Cdf.Trace.TraceMsg("UPM COM CancelTask failed, status {0}", status);
                    return;
                }
            }
            catch (Exception e)
            {
                Cdf.Trace.TraceMsg("UPM COM threw an exception when cancelling a task:\n{0}", e);
                return;
            }

            // Only remove from the list upon successful cancellation
            lock (tasks)
                tasks.Remove(this);

            Cdf.Trace.TraceEntryExit("Task.Cancel exiting");
        }

        /// <summary>
        /// Returns 0 when the service call throws. On a nonzero errCode no Task is recorded, but
        /// the taskId reported by the service is still returned.
        /// </summary>
        public static uint ResetUserProfile(UpmCom.UPM_PROFILE_TYPE profileType, string sid, string backupPath)
        {
            Cdf.Trace.TraceEntryExit("Task.ResetUserProfile, SID = {0}", sid);

            uint taskId, errCode;

            try
            {
                Com.UpmService.ResetProfile(profileType, sid, backupPath, out taskId, out errCode);
            }
            catch (Exception e)
            {
                Cdf.Trace.TraceMsg("UPM service ResetProfile threw an exception:\n{0}", e);
                return 0;
            }

            if (errCode != 0)
            {
                Cdf.Trace.TraceMsg("UPM Service ResetProfile failed, status {0}", errCode);
            }
            else
            {
                Cdf.Trace.TraceMsg("UPM service ResetProfile returned task ID {0}", taskId);
                // The new task's start time is taken now, which starts its 30-minute lifetime.
                Task task = new Task { TaskId = taskId };
                // Locked because the timer's Elapsed handler runs on a pool thread alongside WMI
                // calls.
                lock(tasks)
                    tasks.Add(task);
            }

            Cdf.Trace.TraceEntryExit("Task.ResetUserProfile exiting");

            return taskId;
        }
        #endregion

        #region ManagementEntity Enumerator/Factory/Bind Methods
        [System.Management.Instrumentation.ManagementEnumerator]
        public static System.Collections.IEnumerable EnumerateTasks()
        {
            // A copy is returned so WMI can iterate while other threads add or remove tasks.
            lock (tasks)
                return new List<Task>(tasks);
        }

        [System.Management.Instrumentation.ManagementBind]
        public static Task GetInstance([System.Management.Instrumentation.ManagementName("TaskId")]uint id)
        {
            lock (tasks)
                return tasks.Find(t => t.TaskId == id);
        }
        #endregion

        /// <summary>
        /// Returns true once the state is read, and once the result is fetched if the task is
        /// complete. Any exception or nonzero status returns false before a field is written.
        /// </summary>
        private bool UpdateStatus()
        {
            Cdf.Trace.TraceEntryExit("Task.UpdateStatus for task {0} entry", TaskId);
            Cdf.Trace.TraceMsg("Task.UpdateStatus refresh time expired for task {0}, updating", TaskId);

            UpmCom.UPM_TASK_STATE taskState;
            uint status;

            try
            {
                Com.UpmService.QueryTaskStatus(TaskId, out taskState, out status);
            }
            catch (Exception e)
            {
                Cdf.Trace.TraceMsg("QueryTaskStatus threw an exception:\n{0}", e);
                return false;
            }

            if (status != 0)
            {
                Cdf.Trace.TraceMsg("QueryTaskStatus failed, status {0}", status);
                return false;
            }

            // The two end states, completed and cancelled, count as complete; a result is fetched
            // only once completion is seen.
            m_isComplete = taskState == UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_COMPLETED ||
                taskState == UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_CANCELLED;

            if (m_isComplete)
            {
                Cdf.Trace.TraceMsg("Task {0} is complete, retrieving its result", TaskId);
                uint result;
                string backupPath;
                object unresetLargeFiles, unresetRegistryKeys;

                try
                {
                    Com.UpmService.ResetProfileResult(TaskId, out result, out backupPath, out unresetLargeFiles,
                        out unresetRegistryKeys, out status);
                    // If the service's values are not string arrays, these casts throw, which the
                    // catch turns into a false return.
                    string[] bigFilesArray = (string[])unresetLargeFiles;
                    string[] regKeysArray = (string[])unresetRegistryKeys;
                }
                catch (Exception e)
                {
                    Cdf.Trace.TraceMsg("ResetProfileResult threw an exception:\n{0}", e);
                    return false;
                }

                if (status != 0)
                {
                    Cdf.Trace.TraceMsg("ResetProfileResult failed, status {0}", status);
                    return false;
                }

                Cdf.Trace.TraceMsg("ResetProfileResult returned result {0}, backupPath {1}", result, backupPath);
                // The numeric result code is stored as text, so 0 becomes "0".
                m_result = result.ToString();
            }

            Cdf.Trace.TraceEntryExit("Task.UpdateStatus exiting");
            return true;
        }

        private LazyRefresher statusRefresher;

        private bool m_isComplete;
        private string m_result;
        private DateTime m_timeStarted;

        private const int refreshTimeInSeconds = 10;
        /// <summary>
        /// Shared by every Task instance and by the timer; every access locks on the list itself.
        /// </summary>
        private static List<Task> tasks = new List<Task>();

        /// <summary>
        /// Runs on first use of Task, so the timer starts with the first reset or WMI query.
        /// </summary>
        static Task()
        {
            // Remove old tasks every five minutes
            removeOldTasksTimer = new System.Timers.Timer(TimeSpan.FromMinutes(5d).TotalMilliseconds);
            removeOldTasksTimer.Elapsed += new ElapsedEventHandler(RemoveOldTasks);
            removeOldTasksTimer.Enabled = true;
        }

        /// <summary>
        /// Tasks are collected under the lock, and the service calls run outside it so slow calls
        /// don't block WMI readers. With a five-minute tick, a task is removed between 30 and 35
        /// minutes after it starts.
        /// </summary>
        static void RemoveOldTasks(object sender, ElapsedEventArgs args)
        {
            Cdf.Trace.TraceEntryExit("RemoveOldTasks running");

            List<Task> oldTasks = new List<Task>();
            lock (tasks)
            {
                foreach (Task t in tasks)
                {
                    if (DateTime.UtcNow > t.m_timeStarted.AddMinutes(30))
                    {
                        oldTasks.Add(t);
                    }
                }
            }
            foreach (Task t in oldTasks)
            {
                // The return value is ignored; the task is removed whether or not the refresh
                // succeeded.
                t.UpdateStatus();
                lock (tasks)
                {
                    Cdf.Trace.TraceMsg("Removing task {0}", t.TaskId);
                    tasks.Remove(t);
                }

                uint status;

                try
                {
                    // A cancel is sent even for completed tasks, and its status is only traced.
                    Com.UpmService.CancelTask(t.TaskId, out status);
                    Cdf.Trace.TraceMsg("Cancelled task {0}, status {1}", t.TaskId, status);
                }
                catch (Exception e)
                {
                    Cdf.Trace.TraceMsg("UPM COM threw an exception cancelling task {0}:\n{1}", t.TaskId, e);
                }
            }

            Cdf.Trace.TraceEntryExit("RemoveOldTasks exiting");
        }

        /// <summary>
        /// Held in a static field, which keeps the timer referenced.
        /// </summary>
        private static System.Timers.Timer removeOldTasksTimer;
    }
}
