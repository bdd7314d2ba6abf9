namespace DILMNotification
{
    /// <summary>Who a notice is for: every product of the suite, or one product.</summary>
    public enum NotificationScope
    {
        Global = 1,
        Product = 2
    }
}
