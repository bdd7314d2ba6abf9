using System;
using System.Collections.Generic;
 
 namespace DILMNotification
{
    /// <summary>
    /// Provides data for notification events.
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>Gets the notification fetch result.</summary>
        public NotificationFetchResult Result { get; private set; }
        
        /// <summary>Gets the active (non-dismissed) notifications.</summary>
        public List<Notification> ActiveNotifications { get; private set; }
        
        /// <summary>Creates a new NotificationEventArgs instance.</summary>
        public NotificationEventArgs(NotificationFetchResult result, List<Notification> activeNotifications)
        {
            Result = result;
            // Null becomes an empty list, so handlers can always enumerate it.
            ActiveNotifications = activeNotifications ?? new List<Notification>();
        }
    }
}
