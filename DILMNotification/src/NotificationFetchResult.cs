using System;
using System.Collections.Generic;
using System.Linq;
 
namespace DILMNotification
{
    /// <summary>
    /// Result of one fetch. Notifications is never null from the factory methods, but a set
    /// property can make it null, so the getters check.
    /// </summary>
    public class NotificationFetchResult
    {
        /// <summary>Fetch status code.</summary>
        public NotificationFetchStatus Status { get; set; }
        
        /// <summary>Human-readable message describing the result.</summary>
        public string Message { get; set; }
        
        /// <summary>The notifications returned (empty if none or on error).</summary>
        public List<Notification> Notifications { get; set; }
        
        /// <summary>Timestamp when the fetch was completed.</summary>
        public DateTimeOffset FetchedAt { get; set; }
        
        /// <summary>Returns true if the fetch was successful (including zero notifications).</summary>
        public bool Success => Status == NotificationFetchStatus.Success || Status == NotificationFetchStatus.NoNotifications;
        
        /// <summary>Returns true if there are notifications to display.</summary>
        public bool HasNotifications => Notifications?.Count > 0;
        
        /// <summary>Returns the count of notifications.</summary>
        public int Count => Notifications?.Count ?? 0;
        
        /// <summary>Returns the highest priority notification type found.</summary>
        public NotificationType? HighestSeverity
        {
            get
            {
                if (!HasNotifications)
                    return null;
                    
                // "Highest" means the largest type id, so the ordering depends on the numbers in
                // NotificationType, not on the names.
                return (NotificationType)Notifications.Max(n => n.NotificationTypeId);
            }
        }
        
        /// <summary>Returns notifications filtered by type.</summary>
        public IEnumerable<Notification> OfType(NotificationType type)
        {
            return Notifications?.Where(n => n.Type == type) ?? Enumerable.Empty<Notification>();
        }
        
        /// <summary>Returns count of critical notifications.</summary>
        public int CriticalCount => OfType(NotificationType.Critical).Count();
        
        /// <summary>Returns count of error notifications.</summary>
        public int ErrorCount => OfType(NotificationType.Error).Count();
        
        /// <summary>Returns count of warning notifications.</summary>
        public int WarningCount => OfType(NotificationType.Warning).Count();
        
        /// <summary>Returns count of info notifications.</summary>
        public int InfoCount => OfType(NotificationType.Info).Count();
        
        /// <summary>Creates a successful result.</summary>
        public static NotificationFetchResult CreateSuccess(List<Notification> notifications) => new NotificationFetchResult
        {
            Status = notifications?.Count > 0 ? NotificationFetchStatus.Success : NotificationFetchStatus.NoNotifications,
            Message = notifications?.Count > 0 ? $"{notifications.Count} notification(s) found." : "No notifications.",
            Notifications = notifications ?? new List<Notification>(),
            FetchedAt = DateTimeOffset.Now
        };
        
        /// <summary>Creates an error result for connection failure.</summary>
        public static NotificationFetchResult CreateConnectionError(string message) => new NotificationFetchResult
        {
            Status = NotificationFetchStatus.ConnectionError,
            Message = message ?? "Failed to connect to database.",
            Notifications = new List<Notification>(),
            FetchedAt = DateTimeOffset.Now
        };
        
        /// <summary>Creates an error result for query failure.</summary>
        public static NotificationFetchResult CreateQueryError(string message) => new NotificationFetchResult
        {
            Status = NotificationFetchStatus.QueryError,
            Message = message ?? "Failed to execute notification query.",
            Notifications = new List<Notification>(),
            FetchedAt = DateTimeOffset.Now
        };
        
        /// <summary>Creates an error result for any other error.</summary>
        public static NotificationFetchResult CreateError(string message) => new NotificationFetchResult
        {
            Status = NotificationFetchStatus.Error,
            Message = message ?? "An unknown error occurred.",
            Notifications = new List<Notification>(),
            FetchedAt = DateTimeOffset.Now
        };
        
        /// <summary>Returns a string representation for debugging.</summary>
        public override string ToString() =>
            $"{Status}: {Message} ({Count} notifications)";
    }
}
