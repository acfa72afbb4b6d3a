/*
 * Defines the message structs shared with a native peer, all starting with a uint MessageId, with
 * each holding its own MESSAGE_ID constant. Sequential layout, Pack = 1 and the Unicode charset
 * make each struct match a packed byte buffer with inline UTF-16 strings. NotificationBase holds
 * only that shared first field, so a buffer can be read as it to get the id before the matching
 * full struct is chosen.
 */
using System;
using System.Runtime.InteropServices;

namespace SentinelUI
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct NotificationBase
    {
        public uint MessageId;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ThreatUINotification
    {
        public const uint MESSAGE_ID = 1;

        public uint MessageId;

        /// <summary>
        /// ByValTStr embeds a fixed 260-character UTF-16 array (520 bytes) in the struct; one slot
        /// goes to the null terminator, so at most 259 characters survive marshaling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Path;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DosPath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
        public string Description;

        /// <summary>
        /// 41 slots hold at most 40 characters plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Hash;

        /// <summary>
        /// With Pack = 1 this 8-byte field follows the strings with no padding.
        /// </summary>
        public UInt64 TimeStamp;
    }

    /// <summary>
    /// High bits 0x100 to 0x800 are flags, and the low values 0 to 3 are a status; they are
    /// combined with |. For example, Initial is 0x200 | 0x400 | 1 = 0x601.
    /// </summary>
    public enum TrayState
    {
        OnlineFlag = 0x00000100,
        OfflineFlag = 0x00000200,
        HealthyFlag = 0x00000400,
        InfectedFlag = 0x00000800,

        Unknown = 0,
        Running = 1,
        AttentionRequired = 2,
        Quarantined = 3,

        Initial = OfflineFlag | HealthyFlag | Running,
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct TrayStateChangeUINotification
    {
        public const uint MESSAGE_ID = 2;

        public uint MessageId;
        /// <summary>
        /// U4 marshals the enum as a 4-byte unsigned value, keeping flag combinations intact.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public TrayState Code;
    }
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ReloadUINotification
    {
        public const uint MESSAGE_ID = 3;

        public uint MessageId;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ResetHistoryNotification
    {
        public const uint MESSAGE_ID = 4;

        public uint MessageId;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ThreatHistoryUINotification
    {
        public const uint MESSAGE_ID = 5;

        public uint MessageId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Path;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DosPath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
        public string Description;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Hash;

        public UInt64 TimeStamp;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct DeviceControlUINotification
    {
        public const uint MESSAGE_ID = 6;

        public uint MessageId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string deviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string deviceInterface;

    }
}
