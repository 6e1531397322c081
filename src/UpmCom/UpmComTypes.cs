/*
 * Declares interop value types: two sequential structs holding profile counts and timestamps, and
 * two enums for profile type and task state, each carrying a fixed Guid.
 */
namespace UpmCom {

    using System.Runtime.InteropServices;

    /// <summary>
    /// Fields keep declared order; the two uints fill 8 bytes, so FileBytes sits at offset 8
    /// without padding, 16 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("232863F6-0FAE-4651-8FDC-936473B53BD9")]
    public struct UpmProfileStats {
        public uint FileCount;
        public uint FolderCount;
        public ulong FileBytes;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("03BB3718-1E93-469B-8A1C-5DA35905887E")]
    public struct UpmProfileTimes {
        public ulong Started;
        public ulong OfflineCompleted;
        public ulong RegistryCompleted;
        public ulong FilesyncCompleted;
        public ulong CpsCompleted;
        public ulong Completed;
    }

    /// <summary>
    /// The GUIDs must stay identical to the native library's.
    /// </summary>
    [Guid("72856B8E-8602-41F5-9EFE-F1CA4150B24F")]
    public enum UPM_PROFILE_TYPE {
        /// <summary>
        /// Later members count up from zero, so OTHER is 4; inserting one shifts each following
        /// value.
        /// </summary>
        UPM_PROFILE_TYPE_UPM_MANAGED = 0,

        UPM_PROFILE_TYPE_UPM_TEMPORARY,

        UPM_PROFILE_TYPE_UPM_MANDATORY,

        UPM_PROFILE_TYPE_MS_ROAMING,

        UPM_PROFILE_TYPE_OTHER
    }

    [Guid("A7BDB142-430F-4D6B-B284-A7D565E35489")]
    public enum UPM_TASK_STATE {
        UPM_TASK_STATE_PENDING = 0,

        UPM_TASK_STATE_RUNNING,

        UPM_TASK_STATE_CANCELLED,

        UPM_TASK_STATE_COMPLETED
    }
}
