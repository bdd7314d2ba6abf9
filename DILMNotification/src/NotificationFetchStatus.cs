namespace DILMNotification
{
    /// <summary>Outcome of one notification fetch; see NotificationFetchResult.</summary>
    public enum NotificationFetchStatus
    {
        Success,
        NoNotifications,
        ConnectionError,
        QueryError,
        Error
    }
}
