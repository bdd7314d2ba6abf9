using System;
 
 namespace DILMNotification
{
    /// <summary>
    /// Client-side copy of one notification from the service, filled by NotificationManager.
    /// </summary>
    public class Notification
    {
        public int NotificationId { get; set; }
        public int NotificationScopeId { get; set; }
        public string ScopeName { get; set; }
        public int NotificationTypeId { get; set; }
        public string NotificationTypeName { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string ActionUrl { get; set; }
        public string ActionText { get; set; }
        public int Priority { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public int ScopePriority { get; set; }
    
        /// <summary>
        /// Gets the notification scope as an enum.
        /// </summary>
        public NotificationScope Scope => (NotificationScope)NotificationScopeId;
    
        /// <summary>
        /// Gets the notification type as an enum.
        /// </summary>
        public NotificationType Type => (NotificationType)NotificationTypeId;
    
        /// <summary>
        /// Returns true if this notification has an action URL.
        /// </summary>
        public bool HasAction => !string.IsNullOrEmpty(ActionUrl);
        
        /// <summary>
        /// Returns the unique key used for dismissal tracking.
        /// </summary>
        public string DismissalKey => $"notif_{NotificationId}";
    
        /// <summary>
        /// Returns true if this notification has been marked as read.
        /// </summary>
        public bool IsRead => DismissalTracker.IsRead(DismissalKey);
        
        /// <summary>
        /// Returns the action URL display text. Uses ActionText if set, otherwise returns "Learn More".
        /// </summary>
        public string ActionDisplayText
        {
            get
            {
                // Without an ActionUrl this returns null even if ActionText is set, so the UI
                // hides the action.
                if (!HasAction)
                    return null;
                return string.IsNullOrEmpty(ActionText) ? "Learn More" : ActionText;
            }
        }
    
        /// <summary>
        /// Returns a formatted string representation of the notification.
        /// </summary>
        public override string ToString() =>
            $"[{NotificationTypeName}] {Title}: {Message}";
    }
}
