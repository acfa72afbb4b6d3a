/*
 * Defines fixed-layout structs for marshalling agent event records, one pair for the agent and one
 * for the UI. Each string is inlined as a fixed-length Unicode character buffer, so every struct
 * has a constant size. AgentEvents.Notification embeds a Proc record and uses default packing.
 * AgentUIEvents.Notification embeds a NewThreat record and uses Pack = 1, so its fields have no
 * padding between them.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Agent
{
    public class AgentEvents
    {
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Proc
        {
            public Int32 proc_id;
            /// <summary>
            /// SizeConst for ByValTStr counts characters, and the last one holds the terminating
            /// null. A longer string is cut off when marshalled, so at most 999 characters of the
            /// path survive.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string proc_file_path;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string proc_name;
            /// <summary>
            /// Holds at most 39 characters plus the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            public string proc_hash;
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Notification
        {
            public Byte alert_type;
            public Proc proc_details;
            public Int32 score;
            public Byte source_id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string behavior_desc;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string behavior_name;
            public Int32 behavior_id;
            public Int64 timestamp;
        }
    }

    public class AgentUIEvents
    {
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct NewThreat
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
            public string FileName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string TimeStamp;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
            public string SourceDesc;
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct Notification
        {
            public Byte alert_type;
            public NewThreat details;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
            public string updateTimestamp;
        }

    }
}
