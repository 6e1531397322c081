using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Instrumentation;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Provide UPM configuration values to WMI.
    /// </summary>
    [ManagementEntity(Name = "Configuration")]
    class Configuration
    {
        /// <summary>
        /// Each instance owns its own session-override settings, refreshed independently of the
        /// machine-wide set.
        /// </summary>
        private Configuration(UInt32 sessionNo)
        {
            this.sessionSettings = new SessionSettings(sessionNo);
        }
        
        /// <summary>
        /// Class is present for each UPM session; Session Id is included for clarity. 
        /// </summary>
        [ManagementKey]
        public string SessionId { get; private set; }
 
        [ManagementTask]
        public static string GetConfiguration(string section, string key)
        {
            // Static task: it reads only the machine-wide settings shared by all sessions, not any
            // session override.
            Cdf.Trace.TraceEntryExit("GetConfiguration entry");

            // Refresh may be skipped inside the refresh interval, so results can be up to thirty
            // seconds stale.
            globalSettings.Update();
            // Lock the dictionary because PollSettings clears and refills it under the same lock
            // on another thread.
            lock (globalSettings.Settings)
            {
                string result;

                KeyValuePair<string, string> setting = new KeyValuePair<string, string>(section, key);
                // A missing (section, key) pair leaves result null, which is returned as-is.
                globalSettings.Settings.TryGetValue(setting, out result);

                Cdf.Trace.TraceEntryExit("GetConfiguration entry returning {0}", result);
                return result;
            }
        }

        /// <summary>
        /// Get the configuration value for the setting <paramref name="key"/> in section <paramref name="section"/>,
        /// returning a session-specific override value if one exists, or the global setting.
        /// </summary>
        /// <param name="section">Section name in UPM config</param>
        /// <param name="key">Key to search for within section</param>
        /// <returns></returns>
        [ManagementTask]
        public string GetEffectiveConfiguration(string section, string key)
        {
            Cdf.Trace.TraceEntryExit("GetEffectiveConfiguration entry");

            sessionSettings.Update();
            // Same lock as PollSettings uses, so a reader never sees the dictionary half rebuilt.
            lock (sessionSettings.Settings)
            {
                string result;

                KeyValuePair<string, string> setting = new KeyValuePair<string,string>(section, key);
                sessionSettings.Settings.TryGetValue(setting, out result);
                Cdf.Trace.TraceMsg("Get configuration " + key +" = " + result);
                
                return result;
            }
        }

        /// <summary>
        /// Get the per-session settings instance. Instances are deleted when the session ends.
        /// </summary>
        /// <param name="id">Session Id to search for</param>
        /// <returns>The configuration instance for the session if any, else null</returns>
        [ManagementBind]
        public static Configuration GetInstance([ManagementName("SessionId")] string id)
        {
            Configuration result;
            // The sessions map is mutated by AddSession and RemoveSession, so lookups take the
            // same lock.
            lock (sessions)
            {
                // Returns null for an unknown or already ended session.
                sessions.TryGetValue(id, out result);
            }
            return result;
        }

        /// <summary>
        /// Enumerate all configuration values in all sessions.
        /// </summary>
        /// <returns></returns>
        [ManagementEnumerator]
        public static IEnumerable EnumerateConfigurations()
        {
            // Copy under the lock so the caller can enumerate while sessions are added or removed.
            List<Configuration> results;
            
            lock (sessions)
                results = new List<Configuration>(sessions.Values);

            return results;
        }

        /// <summary>
        /// WMI telling us about a session that came up.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="sessionNo"></param>
        internal static void AddSession(string sessionId, UInt32 sessionNo)
        {
            lock (sessions)
            {
                // Dictionary.Add throws if the session Id is already present, so a duplicate
                // session notification fails here.
                Configuration newConfiguration = new Configuration(sessionNo);
                newConfiguration.SessionId = sessionId;
                sessions.Add(sessionId, newConfiguration);
            }
        }

        /// <summary>
        /// WMI telling us about a session that ended.
        /// </summary>
        /// <param name="sessionId"></param>
        internal static void RemoveSession(string sessionId)
        {
            lock (sessions)
                sessions.Remove(sessionId);
        }

        /// <summary>
        /// Keys compare by both section and key string, so two settings with the same key in
        /// different sections stay distinct.
        /// </summary>
        private class SettingsDictionary : Dictionary<KeyValuePair<string, string>, string>
        {
            /// <summary>
            ///  Structured as a dictionary indexed by a tagged pair (section, key) to provide something like
            ///  the GetPrivateProfileString API on the configuration file itself.
            /// </summary>
            internal SettingsDictionary()
            {
            }
        }
        
        private abstract class ConfigSettings
        {
            protected ConfigSettings()
            {
                Settings = new SettingsDictionary();
                // Reloads are driven lazily by Update calls, at most every
                // REFRESH_INTERVAL_SECONDS, not by a timer.
                refresher = new LazyRefresher(REFRESH_INTERVAL_SECONDS, PollSettings);
            }

            private const int REFRESH_INTERVAL_SECONDS = 30;

            private LazyRefresher refresher;

            internal SettingsDictionary Settings { get; private set; }

            internal void Update()
            {
                Cdf.Trace.TraceEntryExit9("ConfigSettings.Update entry");
                refresher.Refresh();
                Cdf.Trace.TraceEntryExit9("ConfigSettings.Update exit");
            }

            /// <summary>
            /// Get the configuration values. Implemented by derived classes to get the right
            /// flavor of setting.
            /// </summary>
            /// <param name="sections"></param>
            /// <param name="keys"></param>
            /// <param name="values"></param>
            /// <param name="status"></param>
            protected abstract void QuerySettings(out object sections, out object keys, out object values, out uint status);

            /// <summary>
            /// Check for updated configuration information. Called via LazyRefresher.
            /// </summary>
            private bool PollSettings()
            {
                // Returning false leaves the previous Settings contents untouched, so a failed
                // poll keeps the last good values.
                Cdf.Trace.TraceEntryExit("PollSettings entry");

                object sectionObject = null;
                object keyObject = null;
                object valueObject = null; 
                UInt32 status = 0;

                // Use the fix-and-retry variant of UPM service operation to retrieve the list of configuration settings
                bool success = TryWithFixHelper.Do(
                                   () => QuerySettings(out sectionObject, out keyObject, out valueObject, out status),
                                   Com.FixComServerException,
                                   1);

                if (!success)
                    return false;

                // A failure status from the service will not trigger an exception, so check for it and report
                if (status != 0)
                {
                    Cdf.Trace.TraceMsg("QuerySettings failed to get settings, status {0}", status);
                    return false;
                }

                // Results come back as three arrays, parallel arrays containing sections and keys, corresponding
                // elements of which are the values of the Nth setting.
                string[] sections = (string[])sectionObject;
                // The casts throw if the service returns anything other than string arrays.
                string[] keys = (string[])keyObject;
                string[] values = (string[])valueObject;

                // Should not happen, but just in case we should back off if lengths don't agree:
                if (sections.Length != keys.Length || keys.Length != values.Length)
                {
                    Cdf.Trace.TraceMsg("QuerySettings returned mismatched arrays: {0} {1} {2}", 
                        sections.Length, keys.Length, values.Length);

                    return false;
                }

                // Hurray, we've got the most recent configuration settings.

                lock (Settings)
                {
                    // Full replace, not merge: settings removed from the service's configuration
                    // disappear here too.
                    Settings.Clear();
                    
                    for (int i = 0; i < sections.Length; ++i)
                    {
                        Cdf.Trace.TraceMsg9("Add config setting [{0}]{1} = {2}", sections[i], keys[i], values[i]);

                        KeyValuePair<string, string> key = new KeyValuePair<string,string>(sections[i], keys[i]);
                        // Indexer assignment, so a duplicated (section, key) pair keeps the last
                        // value rather than throwing.
                        Settings[key] = values[i];
                    }
                }
                
                Cdf.Trace.TraceEntryExit9("PollSettings exit");
                return true;
            }
        }

        private class GlobalSettings : ConfigSettings
        {
            internal GlobalSettings()
            { }

            protected override void QuerySettings(out object sections, out object keys, out object values, out uint status)
            {
                Com.UpmService.QueryUpmConfigSettings(out sections, out keys, out values, out status);
            }
        }

        private class SessionSettings : ConfigSettings
        {
            private uint sessionNumber;

            internal SessionSettings(uint sessionNo)
            {
                sessionNumber = sessionNo;
            }

            protected override void QuerySettings(out object sections, out object keys, out object values, out uint status)
            {
                // The session number, not the WMI session Id string, identifies the session to the
                // service.
                Com.UpmService.QueryUpmConfigSettingsForSession(sessionNumber, out sections, out keys, out values, out status);
            }
        }

        // The Configuration class definition for WMI is its types plus instances
        // which it uses for session identification. Keep track by indexing with the session Id.
        static IDictionary<string, Configuration> sessions = new Dictionary<string, Configuration>();
        
        // The configuration settings apply to entire machine (in the switchless case; 
        // one copy per user with UPM per-host) so we only need one set per WMI provider.
        // Lazy loading.
        private static ConfigSettings globalSettings = new GlobalSettings();

        // Plus there's also a set consisting of the default values plus any session-specific override
        private ConfigSettings sessionSettings;
    }
}
