// Stand-in for the profile management service's COM server (UpmCom.UpmIdlClass). It answers from
// the INI file named by UPM_SERVICE_INI, read afresh on each call, and from the folders that the
// file names; tasks run on the thread pool. See the README for the file's layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace UpmCom
{
    public class UpmIdlClass : IUpmComIdl
    {
        private const uint ERROR_PATH_NOT_FOUND = 3;
        private const uint ERROR_INVALID_PARAMETER = 87;
        private const uint ERROR_NOT_FOUND = 1168;
        private const uint ERROR_CANCELLED = 1223;
        private const uint ERROR_NONE_MAPPED = 1332;
        private const uint ERROR_INVALID_STATE = 5023;

        private static readonly Regex SessionSection = new Regex(@"^Session (\d+)(?::(.*))?$");
        private static readonly Dictionary<uint, ServiceTask> tasks = new Dictionary<uint, ServiceTask>();
        private static uint lastTaskId;

        private class Setting
        {
            internal string Section, Key, Value;
        }

        private class ServiceTask
        {
            internal UPM_TASK_STATE State = UPM_TASK_STATE.UPM_TASK_STATE_PENDING;
            internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            internal string Path;
            internal uint Result;
            internal UpmProfileStats Stats;
        }

        /// <summary>Every setting of the file, in file order, and the names of its sections.</summary>
        private static List<Setting> ReadIni(out HashSet<string> sections)
        {
            string path = Environment.GetEnvironmentVariable("UPM_SERVICE_INI")
                ?? throw new InvalidOperationException("UPM_SERVICE_INI is not set");
            var settings = new List<Setting>();
            sections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    sections.Add(section = line.Substring(1, line.Length - 2).Trim());
                else if (line.Length > 0 && !line.StartsWith(";") && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    settings.Add(new Setting { Section = section, Key = line.Substring(0, equals).Trim(), Value = line.Substring(equals + 1).Trim() });
                }
            }
            return settings;
        }

        /// <summary>Session N's own section, or null when the file has none.</summary>
        private static List<Setting> ReadSession(uint sessionNumber)
        {
            HashSet<string> sections;
            List<Setting> settings = ReadIni(out sections);
            string name = "Session " + sessionNumber;
            return sections.Contains(name) ? settings.Where(s => Same(s.Section, name)).ToList() : null;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static string Value(List<Setting> session, string key) => session.FirstOrDefault(s => Same(s.Key, key))?.Value;

        private static ulong Number(List<Setting> session, string key) =>
            ulong.Parse(Value(session, key) ?? "0", CultureInfo.InvariantCulture);

        private static UpmProfileStats Count(string folder)
        {
            var stats = new UpmProfileStats();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return stats;
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            stats.FileCount = (uint)files.Length;
            stats.FolderCount = (uint)Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Length;
            stats.FileBytes = (ulong)files.Sum(f => new FileInfo(f).Length);
            return stats;
        }

        /// <summary>The available, total and free bytes of the file system that holds a folder.</summary>
        private static ulong[] Space(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new ulong[3];
            string full = Path.GetFullPath(folder).TrimEnd('/') + "/";
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.RootDirectory.FullName.TrimEnd('/') + "/", StringComparison.Ordinal))
                .OrderByDescending(d => d.RootDirectory.FullName.Length).First();
            return new[] { (ulong)drive.AvailableFreeSpace, (ulong)drive.TotalSize, (ulong)drive.TotalFreeSpace };
        }

        private static uint StartTask(string path, Action<ServiceTask> work)
        {
            var task = new ServiceTask { Path = path };
            uint id;
            lock (tasks)
            {
                id = ++lastTaskId;
                tasks.Add(id, task);
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (tasks)
                {
                    if (task.State != UPM_TASK_STATE.UPM_TASK_STATE_PENDING)
                        return;
                    task.State = UPM_TASK_STATE.UPM_TASK_STATE_RUNNING;
                }
                try
                {
                    work(task);
                }
                catch (OperationCanceledException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                    task.Result = ERROR_PATH_NOT_FOUND;
                }
                catch (Exception e)
                {
                    task.Result = (uint)e.HResult;
                }
                lock (tasks)
                {
                    if (task.State == UPM_TASK_STATE.UPM_TASK_STATE_RUNNING)
                        task.State = UPM_TASK_STATE.UPM_TASK_STATE_COMPLETED;
                }
            });
            return id;
        }

        private static ServiceTask FindTask(uint taskId, out uint status)
        {
            ServiceTask task;
            lock (tasks)
                tasks.TryGetValue(taskId, out task);
            status = task == null ? ERROR_NOT_FOUND : 0;
            return task;
        }

        public void QueryTaskStatus(uint taskId, out UPM_TASK_STATE taskState, out uint status)
        {
            ServiceTask task = FindTask(taskId, out status);
            lock (tasks)
                taskState = task?.State ?? UPM_TASK_STATE.UPM_TASK_STATE_PENDING;
        }

        public void CancelTask(uint taskId, out uint status)
        {
            ServiceTask task = FindTask(taskId, out status);
            lock (tasks)
            {
                if (task == null)
                    return;
                if (task.State != UPM_TASK_STATE.UPM_TASK_STATE_PENDING && task.State != UPM_TASK_STATE.UPM_TASK_STATE_RUNNING)
                {
                    status = ERROR_INVALID_STATE;   // it has ended already
                    return;
                }
                task.State = UPM_TASK_STATE.UPM_TASK_STATE_CANCELLED;
                task.Result = ERROR_CANCELLED;
                task.Cancellation.Cancel();
            }
        }

        public void QueryUpmConfigSettings(out object sections, out object keys, out object values, out uint status)
        {
            QueryUpmConfigSettings(null, out sections, out keys, out values, out status);
        }

        public void QueryUpmConfigSettingsForSession(uint sessionNumber, out object sections, out object keys, out object values, out uint status)
        {
            QueryUpmConfigSettings(sessionNumber, out sections, out keys, out values, out status);
        }

        /// <summary>The machine's settings, with a session's overrides applied when one is named.</summary>
        private static void QueryUpmConfigSettings(uint? sessionNumber, out object sections, out object keys, out object values, out uint status)
        {
            HashSet<string> names;
            List<Setting> all = ReadIni(out names);
            var settings = new List<Setting>();
            var overrides = new List<Setting>();
            foreach (Setting setting in all)
            {
                Match session = SessionSection.Match(setting.Section);
                if (!session.Success)
                    settings.Add(new Setting { Section = setting.Section, Key = setting.Key, Value = setting.Value });
                else if (session.Groups[2].Success && session.Groups[1].Value == sessionNumber?.ToString())
                    overrides.Add(new Setting { Section = session.Groups[2].Value, Key = setting.Key, Value = setting.Value });
            }

            status = 0;
            if (sessionNumber.HasValue && !names.Contains("Session " + sessionNumber))
            {
                status = ERROR_INVALID_PARAMETER;
                settings.Clear();
            }
            foreach (Setting setting in overrides)
            {
                Setting machine = settings.FirstOrDefault(s => Same(s.Section, setting.Section) && Same(s.Key, setting.Key));
                if (machine != null)
                    machine.Value = setting.Value;
                else
                    settings.Add(setting);
            }

            sections = settings.Select(s => s.Section).ToArray();
            keys = settings.Select(s => s.Key).ToArray();
            values = settings.Select(s => s.Value).ToArray();
        }

        public void QueryUpmInfo(out string version, out int enabled, out uint status)
        {
            HashSet<string> sections;
            string active = ReadIni(out sections).FirstOrDefault(s => Same(s.Section, "General Settings") && Same(s.Key, "ServiceActive"))?.Value;
            version = typeof(UpmIdlClass).Assembly.GetName().Version.ToString();
            enabled = !string.IsNullOrEmpty(active) && active != "0" ? 1 : 0;
            status = 0;
        }

        public void QuerySessionInfo(uint sessionNumber, out UPM_PROFILE_TYPE profileType, out uint status)
        {
            List<Setting> session = ReadSession(sessionNumber);
            status = session == null ? ERROR_INVALID_PARAMETER : 0;
            profileType = session == null ? UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_OTHER : (UPM_PROFILE_TYPE)Number(session, "ProfileType");
        }

        public void QueryUpmProfileStats(uint sessionNumber, out UpmProfileStats userStoreStats, out UpmProfileStats pendingAreaStats, out uint status)
        {
            List<Setting> session = ReadSession(sessionNumber);
            status = session == null ? ERROR_INVALID_PARAMETER : 0;
            userStoreStats = Count(session == null ? null : Value(session, "UserStore"));
            pendingAreaStats = Count(session == null ? null : Value(session, "PendingArea"));
        }

        public void HealthCheck(uint sessionNumber, out string userStorePath,
            out ulong userStoreAvailableBytes, out ulong userStoreTotalBytes, out ulong userStoreFreeBytes,
            out object redirectedFolders, out object redirectedShares,
            out object folderAvailableBytes, out object folderTotalBytes, out object folderFreeBytes, out uint status)
        {
            List<Setting> session = ReadSession(sessionNumber);
            status = session == null ? ERROR_INVALID_PARAMETER : 0;
            session = session ?? new List<Setting>();

            userStorePath = Value(session, "UserStore") ?? "";
            ulong[] store = Space(userStorePath);
            userStoreAvailableBytes = store[0];
            userStoreTotalBytes = store[1];
            userStoreFreeBytes = store[2];

            const string prefix = "Redirected ";
            List<Setting> redirected = session.Where(s => s.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            List<ulong[]> shares = redirected.Select(s => Space(s.Value)).ToList();
            redirectedFolders = redirected.Select(s => s.Key.Substring(prefix.Length).Trim()).ToArray();
            redirectedShares = redirected.Select(s => s.Value).ToArray();
            folderAvailableBytes = shares.Select(s => s[0]).ToArray();
            folderTotalBytes = shares.Select(s => s[1]).ToArray();
            folderFreeBytes = shares.Select(s => s[2]).ToArray();
        }

        public void QueryRoamingProfileStats(uint sessionNumber, uint flags, out uint taskId, out uint status)
        {
            List<Setting> session = ReadSession(sessionNumber);
            taskId = 0;
            status = session == null ? ERROR_INVALID_PARAMETER : 0;
            if (session != null)
                taskId = StartTask(Value(session, "RoamingProfile"), task =>
                {
                    if (string.IsNullOrEmpty(task.Path) || !Directory.Exists(task.Path))
                        throw new DirectoryNotFoundException(task.Path);
                    task.Stats = Count(task.Path);
                });
        }

        public void QueryRoamingProfileStatsResult(uint taskId, out uint queryStatus, out string profilePath, out UpmProfileStats profileStats, out uint status)
        {
            ServiceTask task = FindTask(taskId, out status);
            queryStatus = task?.Result ?? 0;
            profilePath = task?.Path;
            profileStats = task?.Stats ?? new UpmProfileStats();
        }

        public void QueryLogoffTimes(uint sessionNumber, out UpmProfileTimes times, out uint status)
        {
            List<Setting> session = ReadSession(sessionNumber);
            times = new UpmProfileTimes();
            status = session == null ? ERROR_INVALID_PARAMETER : 0;
            if (session == null)
                return;
            times.Started = Number(session, "LogoffStarted");
            times.CpsCompleted = Number(session, "LogoffCpsCompleted");
            times.RegistryCompleted = Number(session, "LogoffRegistryCompleted");
            times.FilesyncCompleted = Number(session, "LogoffFilesyncCompleted");
            times.Completed = Number(session, "LogoffCompleted");
        }

        public void ResetProfile(UPM_PROFILE_TYPE profileType, string sid, string backupPath, out uint taskId, out uint errCode)
        {
            taskId = 0;
            HashSet<string> sections;
            List<Setting> settings = ReadIni(out sections);
            Setting user = settings.FirstOrDefault(s => SessionSection.Match(s.Section) is Match m && m.Success
                && !m.Groups[2].Success && Same(s.Key, "UserSid") && Same(s.Value, sid));
            if (user == null)
            {
                errCode = ERROR_NONE_MAPPED;
                return;
            }
            if (profileType > UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_MS_ROAMING)
            {
                errCode = ERROR_INVALID_PARAMETER;
                return;
            }

            errCode = 0;
            string folderKey = profileType == UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_MS_ROAMING ? "RoamingProfile" : "UserStore";
            string folder = settings.FirstOrDefault(s => s.Section == user.Section && Same(s.Key, folderKey))?.Value;
            taskId = StartTask(backupPath, task =>
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    throw new DirectoryNotFoundException(folder);
                if (!string.IsNullOrEmpty(backupPath))
                {
                    Directory.Move(folder, backupPath);
                    return;
                }
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    task.Cancellation.Token.ThrowIfCancellationRequested();
                    File.Delete(file);
                }
                Directory.Delete(folder, true);
            });
        }

        public void ResetProfileResult(uint taskId, out uint result, out string backupPath,
            out object unresetLargeFiles, out object unresetRegistryKeys, out uint status)
        {
            ServiceTask task = FindTask(taskId, out status);
            result = task?.Result ?? 0;
            backupPath = task?.Path;
            unresetLargeFiles = new string[0];
            unresetRegistryKeys = new string[0];
        }
    }
}
