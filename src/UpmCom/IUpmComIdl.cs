/*
 * Declares the calls the provider makes on the profile management service, each giving back its
 * data and its outcome through out parameters rather than a return value. Per-session calls take a
 * session number. QueryRoamingProfileStats and ResetProfile hand back a task id, which
 * QueryTaskStatus, CancelTask, QueryRoamingProfileStatsResult and ResetProfileResult then take, so
 * a caller starts work with one call and reads its state or outcome with later ones.
 */
namespace UpmCom {

    /// <summary>
    /// The profile management service's interface, as the provider calls it. Status and error
    /// codes are Win32 codes: 0 is success.
    /// </summary>
    public interface IUpmComIdl {
        void QueryTaskStatus(uint taskId, out UPM_TASK_STATE taskState, out uint status);

        void QueryUpmConfigSettings(out object sections, out object keys, out object values, out uint status);

        void QueryUpmConfigSettingsForSession(uint sessionNumber, out object sections, out object keys, out object values, out uint status);

        void QueryUpmInfo(out string version, out int enabled, out uint status);

        void HealthCheck(uint sessionNumber, out string userStorePath,
            out ulong userStoreAvailableBytes, out ulong userStoreTotalBytes, out ulong userStoreFreeBytes,
            out object redirectedFolders, out object redirectedShares,
            out object folderAvailableBytes, out object folderTotalBytes, out object folderFreeBytes, out uint status);

        void QueryRoamingProfileStats(uint sessionNumber, uint flags, out uint taskId, out uint status);

        void QueryRoamingProfileStatsResult(uint taskId, out uint queryStatus, out string profilePath, out UpmProfileStats profileStats, out uint status);

        void QueryUpmProfileStats(uint sessionNumber, out UpmProfileStats userStoreStats, out UpmProfileStats pendingAreaStats, out uint status);

        void QuerySessionInfo(uint sessionNumber, out UPM_PROFILE_TYPE profileType, out uint status);

        void QueryLogoffTimes(uint sessionNumber, out UpmProfileTimes times, out uint status);

        void CancelTask(uint taskId, out uint status);

        /// <summary>
        /// Unlike the other calls, the outcome of starting the reset comes back in errCode rather
        /// than in an out named status.
        /// </summary>
        void ResetProfile(UPM_PROFILE_TYPE profileType, string sid, string backupPath, out uint taskId, out uint errCode);

        void ResetProfileResult(uint taskId, out uint result, out string backupPath,
            out object unresetLargeFiles, out object unresetRegistryKeys, out uint status);
    }
}
