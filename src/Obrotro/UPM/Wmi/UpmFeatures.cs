namespace Obrotro.UPM.Wmi {

    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// UPM Enabled Features.
    /// </summary>
    [Flags]
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "Do not want 0 for None")]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "Names are as per UPM")]
    public enum UpmFeatures : uint {
        /// <summary>
        /// No UPM Feature Enabled.
        /// </summary>
        None = 0,

        /// <summary>UPM Profiles are container-based.</summary>
        ContainerBased = 0x00000001,

        /// <summary>UPM Profiles are file-based.</summary>
        FileBased = 0x00000002,

        /// <summary>
        /// Process Single Session.
        /// Active Write back.
        /// </summary>
        [Description("ActiveWriteBack")]
        PSMidSessionWriteBack = 0x00000004,

        /// <summary>
        /// Process Single Session.
        /// Active Write Back when another session is active.
        /// </summary>
        [Description("ActiveWriteBackSessionLock")]
        PSMidSessionWriteBackSessionLock = 0x00000008,

        /// <summary>Profile Streaming for ICA Applications or Desktops.</summary>
        [Description("ProfileStreaming")]
        PSEnabled = 0x00000010,

        /// <summary>
        /// Profile streaming of folders and applications that aren't ICA applications or desktops.
        /// </summary>
        [Description("FolderStreaming")]
        PSForFoldersEnabled = 0x00000020,

        /// <summary>
        /// Reprocess pending logoff tasks.
        /// </summary>
        [Description("PendingAreaStreaming")]
        PSForPendingAreaEnabled = 0x00000040,

        /// <summary>
        /// Disable concurrent access to profile container.
        /// </summary>
        [Description("ContainerExclusiveAccess")]
        DisableConcurrentAccessToProfileContainer = 0x00000080,

        /// <summary>
        /// Auto-migration of UPM CP1 profiles using FSLogix Profile Container
        /// for user without a pre-existing FSLogix container.
        /// </summary>
        [Description("MultiSessionWriteBack")]
        FSLogixProfileContainerSupport = 0x00000100,

        /// <summary>
        /// Acceleration for files explicitly listed to be mirrored.
        /// </summary>
        [Description("MirrorFolderAcceleration")]
        AccelerateFolderMirroring = 0x00000200,

        /// <summary>
        /// Profile container local caching.
        /// </summary>
        [Description("ContainerLocalCaching")]
        ProfileContainerLocalCache = 0x00000400,

        /// <summary>
        /// Replicate user store to multiple network path.
        /// </summary>
        [Description("ReplicateUserStore")]
        MultipleRemoteStoreReplication = 0x00000800,

        /// <summary>
        /// Dynamically selects the network path based on performance.
        /// </summary>
        [Description("DynamicStoreSelection")]
        SelectBestPerfUS = 0x00001000,

        /// <summary>
        /// Profile container automatic failover.
        /// </summary>
        [Description("InSessionFailureOver")]
        ProfileContainerFailOver = 0x00002000,

        /// <summary>
        /// Use of file de-duplication for profile store.
        /// </summary>
        [Description("FileDeduplication")]
        SharedStoreFileInclusionList = 0x00004000,

        /// <summary>
        /// Online disk compaction and extension for VHDX-based profile container.
        /// </summary>
        DiskCompactionAndExtend = 0x00008000,

        /// <summary>
        /// OneDrive Container | UPM Feature.
        /// </summary>
        [Description("OneDriveContainer")]
        OneDriveContainer = 0x00010000,

        /// <summary>
        /// UPM feature the outlook search database roaming.
        /// </summary>
        [Description("OutlookContainer")]
        OutlookSearchRoamingEnabled = 0x00020000,

        /// <summary>
        /// UPM feature - UWP/Store app roaming.
        /// </summary>
        [Description("UwpAppRoaming")]
        EnableUwpAppsRoaming = 0x00040000,

        /// <summary>
        /// UPM feature - Profile Management App Access Control.
        /// </summary>
        [Description("AccessControl")]
        AppAccessControlRules = 0x00080000,

        /// <summary>
        /// UPM feature - Directory Redirection for various Home Drive directories.
        /// </summary>
        [Description("RedirectionRule")]
        DirRedirectEnabled = 0x00100000
    }
}
