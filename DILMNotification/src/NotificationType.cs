namespace DILMNotification
{
    /// <summary>
    /// Severity of a notice, ids rising with severity: NotificationFetchResult.HighestSeverity takes
    /// the largest id.
    /// </summary>
    public enum NotificationType
    {
        Info = 1,
        Warning = 2,
        Error = 3,
        Critical = 4
    }
}
