/*
 * Fetches notifications for a product from DilmSuiteApiClient and returns them as a
 * NotificationFetchResult. Constructing a manager locks DILMNotificationConfig.
 * GetNotificationsAsync does the work, and the synchronous and static methods all route to it,
 * with the synchronous ones blocking on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DILMLicense;
 
namespace DILMNotification
{
    public class NotificationManager
    {
        public NotificationManager()
        {
            // Lock configuration on first use (applies defaults if not explicitly configured)
            DILMNotificationConfig.Lock();
        }
    
        /// <summary>
        /// Gets active notifications for the specified product. Returns detailed result with status and notifications.
        /// </summary>
        /// <param name="productName">Product name from Form.Text</param>
        /// <param name="versionString">Version from Application.ProductVersion</param>
        /// <param name="productRegistrationGuid">Product registration GUID for license lookup</param>
        public async Task<NotificationFetchResult> GetNotificationsAsync(
            string productName,
            string versionString,
            Guid productRegistrationGuid)
{
    // An unconfigured client raises an exception rather than producing an error result, so
    // DilmSuiteApiClient must be configured before any fetch.
    if (!DilmSuiteApiClient.IsConfigured)
        throw new InvalidOperationException(
            $"{nameof(DilmSuiteApiClient)} must be configured before calling " +
            $"{nameof(NotificationManager)}.{nameof(GetNotificationsAsync)}.");

    // Exceptions from the client call are not caught here and are not turned into
    // CreateConnectionError or CreateQueryError results; they reach the caller.
    // NotificationChecker's timer tick swallows them.
    var dtos = await DilmSuiteApiClient.GetNotificationsAsync(productName, versionString, productRegistrationGuid).
        ConfigureAwait(false);

    var notifications = new List<Notification>(dtos.Count);
    foreach (var dto in dtos)
        notifications.Add(MapProxyResult(dto));

    // The status follows the count: three items give Success with "3 notification(s) found.", and
    // zero gives NoNotifications. Both count as Success.
    return NotificationFetchResult.CreateSuccess(notifications);
}
                
        /// <summary>
        /// Synchronous version of GetNotificationsAsync.
        /// </summary>
        public NotificationFetchResult GetNotifications(
            string productName,
            string versionString,
            Guid productRegistrationGuid)
        {
            // Task.Run moves the await onto the thread pool, so its continuation does not need the
            // caller's synchronization context. Result then blocks and wraps any failure in an
            // AggregateException.
            return Task.Run(() => GetNotificationsAsync(
                productName,
                versionString,
                productRegistrationGuid)).Result;
        }
        
        /// <summary>
        /// Static convenience method to fetch notifications using default configuration.
        /// </summary>
        public static async Task<NotificationFetchResult> FetchNotificationsAsync(
            string productName,
            string versionString,
            Guid productRegistrationGuid)
        {
            // Each call builds a new manager, which locks the configuration as a side effect.
            var manager = new NotificationManager();
            return await manager.GetNotificationsAsync(
                productName,
                versionString,
                productRegistrationGuid
            ).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Static convenience method to fetch notifications synchronously.
        /// </summary>
        public static NotificationFetchResult FetchNotifications(
            string productName,
            string versionString,
            Guid productRegistrationGuid)
        {
            return Task.Run(() => FetchNotificationsAsync(
                productName,
                versionString,
                productRegistrationGuid)).Result;
        }
        
        /// <summary>
        /// Fields are copied one by one. NotificationId becomes part of DismissalKey, for example
        /// "notif_42" for id 42, which is the key for read and dismissal state.
        /// </summary>
        private static Notification MapProxyResult(NotificationResult r) => new Notification
        {
            NotificationId = r.NotificationId,
            NotificationScopeId = r.NotificationScopeId,
            ScopeName = r.ScopeName,
            NotificationTypeId = r.NotificationTypeId,
            NotificationTypeName = r.NotificationTypeName,
            Title = r.Title,
            Message = r.Message,
            ActionUrl = r.ActionUrl,
            ActionText = r.ActionText,
            Priority = r.Priority,
            StartDate = r.StartDate,
            EndDate = r.EndDate,
            CreatedAt = r.CreatedAt,
            ScopePriority = r.ScopePriority
        };
    }
}
