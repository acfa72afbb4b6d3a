namespace SentinelUI
{
    /// <summary>
    /// The MessageId of each notification from the agent, the MESSAGE_ID of its struct in
    /// NotificationMessages.cs.
    /// </summary>
    public enum NotificationEventId
    {
        Threat = 1,
        TrayStateChange = 2,
        UpdateUINotification = 3,
        ResetHistory = 4,
        /// <summary>
        /// A threat replayed from the history, in the layout of ThreatHistoryUINotification.
        /// </summary>
        ThreatStart = 5,
        DeviceControl = 6,
    }
}
