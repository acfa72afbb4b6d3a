/*
 * Builds and reads TrayState bit sets. AddFlag and RemoveFlag return a new value with the flag's
 * bits set or cleared. The icon and the tooltip are both worked out from the same HasFlag tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SentinelUI
{
    /// <summary>
    /// The rules of a TrayState: its flags, and the icon and tooltip the tray shows for it.
    /// </summary>
    public static class States
    {
        public static TrayState AddFlag(TrayState state, TrayState flag)
        {
            return state | flag;
        }

        public static TrayState RemoveFlag(TrayState state, TrayState flag)
        {
            return state & ~flag;
        }

        private static bool HasFlag(TrayState state, TrayState flag)
        {
            // True only when every bit of flag is set in state, so a flag of zero always passes.
            return (state & flag) == flag;
        }

        public static Icon GetIconForState(TrayState state)
        {
            // Infected takes priority: it shows the error icon whatever else is set. Every mix
            // that is not both online and healthy, including no flags at all, falls through to the
            // warning icon.
            if (HasFlag(state, TrayState.InfectedFlag))
                return SystemIcons.Error;
            if (HasFlag(state, TrayState.OnlineFlag) && HasFlag(state, TrayState.HealthyFlag))
                return SystemIcons.Shield;
            return SystemIcons.Warning;
        }

        /// <summary>
        /// Names the connection, the health and the plain state, for example
        /// "online, healthy, running".
        /// </summary>
        public static string GetUserStringForState(TrayState state)
        {
            List<string> parts = new List<string>();
            // Each flag is tested on its own, so a state with both online and offline set names
            // both, and one with neither names no connection.
            if (HasFlag(state, TrayState.OnlineFlag))
                parts.Add("online");
            if (HasFlag(state, TrayState.OfflineFlag))
                parts.Add("offline");
            if (HasFlag(state, TrayState.HealthyFlag))
                parts.Add("healthy");
            if (HasFlag(state, TrayState.InfectedFlag))
                parts.Add("infected");

            // Only the low 8 bits decide the plain state, so the flag bits above them do not stop
            // a match. Any low byte that is not Running, AttentionRequired or Quarantined gives
            // "unknown".
            switch ((TrayState)((int)state & 0xFF))
            {
                case TrayState.Running:
                    parts.Add("running");
                    break;
                case TrayState.AttentionRequired:
                    parts.Add("attention required");
                    break;
                case TrayState.Quarantined:
                    parts.Add("quarantined");
                    break;
                default:
                    parts.Add("unknown");
                    break;
            }
            return String.Join(", ", parts);
        }
    }
}
