using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
 
namespace DILMNotification
{
    /// <summary>
    /// Provides background polling for notifications with change detection.
    /// </summary>
    public class NotificationChecker : IDisposable
    {
        /// <summary>
        /// Guards the running flag and the last results shared between the timer threads and
        /// callers.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _productName;
        private readonly string _versionString;
        private readonly Guid _productRegistrationGuid;
        private readonly NotificationManager _manager;
        private readonly Timer _timer;
        
        private bool _isRunning;
        private bool _disposed;
        
        private NotificationFetchResult _lastResult;
        private List<Notification> _lastActiveNotifications;
    
        /// <summary>
        /// Raised when notifications are checked (whether or not they changed).
        /// </summary>
        public event EventHandler<NotificationEventArgs> NotificationsChecked;
    
        /// <summary>
        /// Raised when new notifications are found after a check.
        /// </summary>
        public event EventHandler<NotificationEventArgs> NewNotificationsAvailable;
        
        /// <summary>
        /// Raised when a check fails with an error result.
        /// </summary>
        public event EventHandler<NotificationEventArgs> CheckError;
        
        /// <summary>
        /// Gets the last fetch result, or null if no check has been performed.
        /// </summary>
        public NotificationFetchResult LastResult { get { lock (_lock) return _lastResult; } }
        
        /// <summary>
        /// Gets the last set of active (non-dismissed) notifications.
        /// </summary>
        public List<Notification> LastActiveNotifications { get { lock (_lock) return _lastActiveNotifications ?? new List<Notification>(); } }
        
        /// <summary>
        /// Gets whether the checker is currently running.
        /// </summary>
        public bool IsRunning { get { lock (_lock) return _isRunning; } }
        
        /// <summary>
        /// Gets the check interval.
        /// </summary>
        public TimeSpan CheckInterval { get; private set; }
        
        /// <summary>
        /// Creates a new NotificationChecker.
        /// </summary>
        /// <param name="productName">Product name for fetching notifications.</param>
        /// <param name="versionString">Version string for fetching notifications.</param>
        /// <param name="productRegistrationGuid">Product registration GUID.</param>
        /// <param name="checkInterval">Interval between checks.</param>
        public NotificationChecker(string productName, string versionString, Guid productRegistrationGuid, TimeSpan? checkInterval = null)
        {
            _productName = productName;
            _versionString = versionString;
            _productRegistrationGuid = productRegistrationGuid;
            _manager = new NotificationManager();
            _lastActiveNotifications = new List<Notification>();
    
            // Lock configuration (apply defaults if not set)
            DILMNotificationConfig.Lock();
            CheckInterval = checkInterval ?? DILMNotificationConfig.CheckInterval;
            
            // Created stopped; Start sets the due time and period.
            _timer = new System.Threading.Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }
    
        /// <summary>
        /// Starts polling for notifications.
        /// </summary>
        /// <param name="checkImmediately">If true, performs an immediate check before starting the timer.</param>
        public void Start(bool checkImmediately = true)
        {
            lock (_lock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(NotificationChecker));
                
                if (_isRunning)
                    return;
                
                // Set inside the lock, so two concurrent Start calls start the timer once.
                _isRunning = true;
            }
    
            // This touches the static IsConfigured property only for its side effect; the value is
            // ignored.
            _ = DILMLicense.DilmSuiteApiClient.IsConfigured;
    
            if (checkImmediately)
                Task.Run(() => CheckNowAsync());
            
            // With an immediate check the first tick waits a full interval; without it, the timer
            // fires at once.
            _timer.Change(checkImmediately ? CheckInterval : TimeSpan.Zero, CheckInterval);
        }
        
        /// <summary>
        /// Stops polling for notifications.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_isRunning)
                    return;
                
                _isRunning = false;
            }
            
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        
        /// <summary>
        /// Performs an immediate notification check asynchronously.
        /// </summary>
        public async Task<NotificationFetchResult> CheckNowAsync()
        {
            var result = await _manager.GetNotificationsAsync(
                _productName,
                _versionString,
                _productRegistrationGuid
            ).ConfigureAwait(false);
    
            // Filter out dismissed notifications
            var activeNotifications = DismissalTracker.FilterDismissed(result.Notifications);
    
            // Filter out stale update notifications
            activeNotifications = UpdateNotificationFilter.FilterUpdateNotifications(
                activeNotifications,
                _versionString);
            
            lock (_lock)
            {
                _lastResult = result;
                // The list is replaced, not changed, so an earlier copy handed to an event keeps
                // its contents.
                _lastActiveNotifications = activeNotifications;
            }
            
            var eventArgs = new NotificationEventArgs(result, activeNotifications);
            
            // Events fire on a thread-pool thread; UI handlers must marshal to their own thread.
            if (result.Success)
            {
                NotificationsChecked?.Invoke(this, eventArgs);
                
                // Raised whenever any active notice exists, not only new ones, so the same notices
                // raise it again on each check.
                if (activeNotifications.Count > 0)
                    NewNotificationsAvailable?.Invoke(this, eventArgs);
            }
            else
            {
                CheckError?.Invoke(this, eventArgs);
            }
            
            return result;
        }
        
        /// <summary>
        /// Performs an immediate notification check synchronously.
        /// </summary>
        public NotificationFetchResult CheckNow()
        {
            // Task.Run keeps the wait off the caller's sync context, which avoids a deadlock on a
            // UI thread; failures come out wrapped in AggregateException.
            return Task.Run(() => CheckNowAsync()).Result;
        }
        
        /// <summary>
        /// Dismisses a notification and removes it from LastActiveNotifications.
        /// </summary>
        /// <param name="notification">The notification to dismiss.</param>
        public void DismissNotification(Notification notification)
        {
            DismissalTracker.Dismiss(notification);
            
            lock (_lock)
            {
                if (_lastActiveNotifications != null)
                {
                    // Replaced, not changed, like the list a check stores, so a copy already
                    // handed to a caller or an event keeps its contents. A null notification
                    // still throws here on NotificationId, after Dismiss has already ignored it.
                    _lastActiveNotifications = _lastActiveNotifications.FindAll(n => n.NotificationId != notification.NotificationId);
                }
            }
        }
        
        private void OnTimerTick(object state)
        {
            // Read without the lock; a tick that fires just after Stop may still see true and run
            // one more check.
            if (!_isRunning)
                return;
                
            Task.Run(async () =>
            {
                try
                {
                    await CheckNowAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Swallow exceptions - checker continues running
                }
            });
        }
        
        public void Dispose()
        {
            if (_disposed)
                return;
                
            _disposed = true;
            // Stop must come before Dispose so that the timer is no longer changed once it is
            // disposed.
            Stop();
            _timer.Dispose();
        }
    }
}
