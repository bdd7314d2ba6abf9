/*
 * Holds process-wide notification settings in static fields that start at their defaults and are
 * frozen once Lock runs; after that every setter throws through ValidateNotInitialized. Initialize
 * is the way to change settings later: it resets to defaults, lets the callback fill a
 * ConfigurationBuilder, copies the builder's values through the same validating setters, then
 * locks again. NotificationManager and the other services call Lock when they start, so any
 * setting not given before then keeps its default.
 */
using System;
 
namespace DILMNotification
{
    public static class DILMNotificationConfig
    {
        private const string DefaultApplicationName = "DILMNotification";
        private static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromMinutes(30);

        private static string _applicationName = DefaultApplicationName;
        /// <summary>
        /// Null or empty here makes the DismissalStorageFolder getter build the path from the
        /// current ApplicationName on every read.
        /// </summary>
        private static string _dismissalStorageFolder = null; // null = use default
        private static TimeSpan _checkInterval = DefaultCheckInterval;
        private static bool _isInitialized = false;
    
        /// <summary>
        /// Sets the application name. Must be called before first use.
        /// </summary>
        public static string ApplicationName
        {
            get { return _applicationName; }
            set
            {
                ValidateNotInitialized();
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("ApplicationName cannot be null or empty.");
                _applicationName = value;
            }
        }
    
        /// <summary>
        /// Sets the folder where dismissed notifications are stored. 
        /// If not set, defaults to %LOCALAPPDATA%\{ApplicationName}\Notifications
        /// </summary>
        public static string DismissalStorageFolder
        {
            get
            {
                if (!string.IsNullOrEmpty(_dismissalStorageFolder))
                    return _dismissalStorageFolder;
    
                // This path is derived on each read rather than stored, so ApplicationName "MyApp"
                // gives LocalApplicationData\MyApp\Notifications, and changing the name also moves
                // the default folder.
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    _applicationName,
                    "Notifications"
                );
            }
            set
            {
                ValidateNotInitialized();
                // The value is not checked, so assigning null or empty restores the derived
                // default instead of failing.
                _dismissalStorageFolder = value;
            }
        }
    
        /// <summary>
        /// Sets the notification check interval.
        /// </summary>
        public static TimeSpan CheckInterval
        {
            get { return _checkInterval; }
            set
            {
                ValidateNotInitialized();
                // The lower bound is inclusive: exactly one minute is accepted, and 30 seconds
                // throws.
                if (value < TimeSpan.FromMinutes(1))
                    throw new ArgumentException("CheckInterval must be at least 1 minute.");
                _checkInterval = value;
            }
        }
    
        /// <summary>
        /// Indicates whether the configuration has been initialized.
        /// </summary>
        public static bool IsInitialized => _isInitialized;
    
        /// <summary>
        /// Configures the library. Must be called before first use of any notification services.
        /// </summary>
        /// <example>
        /// DILMNotificationConfig.Initialize(config => {
        ///     config.WithApplicationName("MyApp")
        ///         .WithCheckInterval(TimeSpan.FromMinutes(15));
        /// });
        /// </example>
        public static void Initialize(Action<ConfigurationBuilder> configure)
        {
            // Reset clears the lock, which the setters used by Apply need on a second Initialize.
            // It also drops earlier custom values, so any setting the callback omits falls back to
            // its default.
            if (_isInitialized)
                Reset(); // Allow re-configuration
    
            var builder = new ConfigurationBuilder();
            configure(builder);
            builder.Apply();
            // Lock runs only after Apply succeeds; if configure or Apply throws, the settings stay
            // unlocked and keep whatever values were already applied.
            Lock();
        }
    
        /// <summary>
        /// Locks the configuration from further changes.
        /// Called automatically when services are created.
        /// </summary>
        public static void Lock()
        {
            _isInitialized = true;
        }
    
        /// <summary>
        /// Resets configuration to defaults. Primarily for testing.
        /// </summary>
        public static void Reset()
        {
            _applicationName = DefaultApplicationName;
            _dismissalStorageFolder = null;
            _checkInterval = DefaultCheckInterval;
            _isInitialized = false;
        }
    
        private static void ValidateNotInitialized()
        {
            if (_isInitialized)
                throw new InvalidOperationException(
                    "DILMNotificationConfig has already been initialized. " +
                    "Configuration must be set before first use of notification services.");
        }
    
        /// <summary>
        /// Fluent builder for DILMNotification configuration.
        /// </summary>
        public class ConfigurationBuilder
        {
            internal string ApplicationName { get; set; }
            internal string DismissalStorageFolder { get; set; }
            internal TimeSpan? CheckInterval { get; set; }
    
            public ConfigurationBuilder WithApplicationName(string name)
            {
                ApplicationName = name;
                return this;
            }
    
            public ConfigurationBuilder WithDismissalStorageFolder(string folder)
            {
                DismissalStorageFolder = folder;
                return this;
            }
    
            public ConfigurationBuilder WithCheckInterval(TimeSpan interval)
            {
                CheckInterval = interval;
                return this;
            }
    
            internal void Apply()
            {
                // Null or empty builder values are skipped and keep the default. A whitespace-only
                // name still reaches the setter and throws ArgumentException, while any values
                // applied before it stay set.
                if (!string.IsNullOrEmpty(ApplicationName))
                    DILMNotificationConfig.ApplicationName = ApplicationName;
                if (!string.IsNullOrEmpty(DismissalStorageFolder))
                    DILMNotificationConfig.DismissalStorageFolder = DismissalStorageFolder;
                if (CheckInterval.HasValue)
                    DILMNotificationConfig.CheckInterval = CheckInterval.Value;
            }
        }
    
    }
}
