using System;

namespace QuaroRix
{
    /// <summary>
    /// Application-level configuration for the QuaroRix service library.
    /// Configured once via Initialize(); defaults are applied and the
    /// configuration is permanently locked on first use of any update service.
    /// </summary>
    public static class QuaroRixConfig
    {
        // -------------------------------------------------------------------
        // Security — publisher verification
        // -------------------------------------------------------------------

        /// <summary>
        /// The default publisher name the downloaded installers are expected to be signed by.
        /// Override via Initialize() if your application is signed with a different certificate.
        /// </summary>
        public const string DefaultExpectedPublisher = "Example Software Publisher, Inc.";

        /// <summary>
        /// The application name used for the download folder structure.
        /// </summary>
        public static string ApplicationName
        {
            // The default name also forms part of the default download path, so it is never null
            // or blank.
            get { return _applicationName; }
            set
            {
                // The lock check runs before validation, so once locked even an invalid value gets
                // InvalidOperationException rather than ArgumentException.
                ValidateNotInitialized();
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("ApplicationName cannot be null or empty.");
                _applicationName = value;
            }
        }

        /// <summary>
        /// The folder where downloaded update files are saved.
        /// Defaults to:
        /// C:\Users\{user}\AppData\Local\{ApplicationName}\Updates
        /// </summary>
        public static string DownloadFolder
        {
            get
            {
                // Only null or empty falls back. Any other value, including whitespace, is
                // returned exactly as stored.
                if (!string.IsNullOrEmpty(_downloadFolder))
                    return _downloadFolder;

                // Default to user's local AppData folder with ApplicationName
                string localAppData = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                // The default is rebuilt on every read from the current ApplicationName, so it
                // follows a later rename. For example, "QuaroRix" gives
                // LocalAppData\QuaroRix\Updates. The folder is not created here.
                return System.IO.Path.Combine(
                    localAppData, _applicationName, "Updates");
            }
            set
            {
                ValidateNotInitialized();
                // Store exact value - an empty string falls back to the default folder
                _downloadFolder = value;
            }
        }

        private static string _applicationName = "QuaroRix"; // Default, can be overridden

        private static string _downloadFolder = null;

        private static TimeSpan _checkInterval = TimeSpan.FromHours(24);

        private static bool _isInitialized = false;

        // Security defaults
        private static string[] _expectedPublishers = new[] { DefaultExpectedPublisher };

        private static bool _requireSignedInstallers = true;


        /// <summary>
        /// The Authenticode publisher name the downloaded installer must be signed by.
        /// Defaults to DefaultExpectedPublisher.
        /// </summary>
        public static string ExpectedPublisher
        {
            // Returns null when the list is empty, for example after a null or whitespace-only
            // publisher was set.
            get { return _expectedPublishers.Length > 0 ? _expectedPublishers[0] : null; }
            set
            {
                ValidateNotInitialized();
                // A null or blank value empties the accepted list instead of throwing.
                _expectedPublishers = Sanitise(value == null ? null : new[] { value });
            }
        }

        /// <summary>
        /// All publisher names accepted. Optional: applications that ship a backup
        /// signing certificate can accept either.
        /// </summary>
        public static string[] ExpectedPublishers
        {
            get
            {
                // Returns a copy, so callers cannot change the accepted list by editing the array
                // they were given.
                var copy = new string[_expectedPublishers.Length];
                Array.Copy(_expectedPublishers, copy, _expectedPublishers.Length);
                return copy;
            }
            set
            {
                ValidateNotInitialized();
                _expectedPublishers = Sanitise(value);
            }
        }

        /// <summary>
        /// Drops null and blank entries and trims the rest. Duplicates are kept. For example, {" A
        /// ", "", null} becomes {"A"}, and a null array becomes an empty one.
        /// </summary>
        private static string[] Sanitise(string[] values)
        {
            if (values == null) return new string[0];
            var list = new System.Collections.Generic.List<string>(values.Length);
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) list.Add(v.Trim());
            return list.ToArray();
        }

        /// <summary>
        /// Whether downloaded update installers are REQUIRED to carry a valid Authenticode signature.
        /// Defaults to true. Leave this ON in production.
        /// </summary>
        public static bool RequireSignedInstallers
        {
            get { return _requireSignedInstallers; }
            set
            {
                ValidateNotInitialized();
                _requireSignedInstallers = value;
            }
        }


        /// <summary>
        /// How often the application should check for updates.
        /// Defaults to 24 hours.
        /// </summary>
        public static TimeSpan CheckInterval
        {
            get { return _checkInterval; }
            set
            {
                ValidateNotInitialized();
                // The boundary is inclusive: exactly 15 minutes is accepted, while 14 minutes,
                // zero and negative spans throw.
                if (value < TimeSpan.FromMinutes(15))
                    throw new ArgumentException("CheckInterval must be at least 15 minutes.");
                _checkInterval = value;
            }
        }

        /// <summary>
        /// Indicates whether the configuration has been initialized
        /// </summary>
        public static bool IsInitialized
        {
            get { return _isInitialized; }
        }

        /// <summary>
        /// Initializes the QuaroRix configuration. This must be called once at application startup.
        /// If not called, default values will be used and the configuration will be locked automatically.
        /// </summary>
        /// <param name="configure">Configuration action to customize settings</param>
        public static void Initialize(Action<ConfigurationBuilder> configure)
        {
            // Calling this a second time does not throw, unlike the setters. Every earlier
            // setting, including ones made before Lock, goes back to its default first.
            if (_isInitialized)
            {
                // Reset to defaults if already initialized - prevents state pollution between tests
                Reset();
            }

            // The flag is still false here, so the setters called by Apply pass their lock check.
            // If configure or Apply throws (for example, a 10-minute interval), the configuration
            // stays unlocked with only some values applied.
            var builder = new ConfigurationBuilder();
            configure(builder);
            builder.Apply();

            _isInitialized = true;
        }

        /// <summary>
        /// Locks the configuration to prevent further changes.
        /// Called automatically by services when they're instantiated.
        /// </summary>
        public static void Lock()
        {
            // After this, every setter throws. Only Initialize or Reset can change settings again.
            _isInitialized = true;
        }

        /// <summary>
        /// Resets the configuration to default values and unlocks it.
        /// Useful for testing or when configuration needs to be completely reset.
        /// </summary>
        public static void Reset()
        {
            // These values must match the field initializers above, or Reset and a fresh start
            // would disagree.
            _applicationName = "QuaroRix"; // Default, can be overridden
            _downloadFolder = null;
            _checkInterval = TimeSpan.FromHours(24);
            _isInitialized = false;
            _expectedPublishers = new[] { DefaultExpectedPublisher };
            _requireSignedInstallers = true;
        }

        /// <summary>
        /// Validates that configuration is not locked
        /// </summary>
        private static void ValidateNotInitialized()
        {
            // Both Lock and Initialize set this flag, so "initialized" here means locked.
            if (_isInitialized)
                throw new InvalidOperationException(
                    "QuaroRixConfig has already been initialized. " +
                    "Configuration must be set before first use of update services.");
        }

        /// <summary>
        /// Builder class for configuring QuaroRix
        /// </summary>
        public class ConfigurationBuilder
        {
            /// <summary>
            /// Null or unset members leave the current value unchanged when Apply runs.
            /// </summary>
            internal string ApplicationName { get; set; }
            internal string DownloadFolder { get; set; }
            internal TimeSpan? CheckInterval { get; set; }
            internal string[] ExpectedPublishers { get; set; }
            internal bool? RequireSignedInstallers { get; set; }
            internal bool ExpectedPublishersSet { get; set; }

            /// <summary>
            /// Sets the expected application name for update checking
            /// </summary>
            public ConfigurationBuilder WithApplicationName(string name)
            {
                ApplicationName = name;
                return this;
            }

            /// <summary>
            /// Sets the download folder for update files
            /// </summary>
            public ConfigurationBuilder WithDownloadFolder(string folder)
            {
                DownloadFolder = folder;
                return this;
            }

            /// <summary>
            /// Sets how often to check for updates
            /// </summary>
            public ConfigurationBuilder WithCheckInterval(TimeSpan interval)
            {
                CheckInterval = interval;
                return this;
            }

            /// <summary>
            /// Sets the publisher name every downloaded installer must be signed by.
            /// </summary>
            public ConfigurationBuilder WithExpectedPublisher(string publisher)
            {
                // Passing null still counts as set, so Apply empties the accepted publisher list.
                ExpectedPublishers = publisher == null ? null : new[] { publisher };
                ExpectedPublishersSet = true;
                return this;
            }

            /// <summary>
            /// Sets every publisher name that is accepted.
            /// </summary>
            public ConfigurationBuilder WithExpectedPublishers(params string[] publishers)
            {
                ExpectedPublishers = publishers;
                ExpectedPublishersSet = true;
                return this;
            }

            /// <summary>
            /// Whether downloaded installers must carry a valid Authenticode signature.
            /// </summary>
            public ConfigurationBuilder WithRequireSignedInstallers(bool require)
            {
                RequireSignedInstallers = require;
                return this;
            }

            /// <summary>
            /// Applies the configuration to the static QuaroRixConfig class
            /// </summary>
            internal void Apply()
            {
                // Null or empty is skipped. A whitespace-only name still reaches the setter and
                // throws ArgumentException.
                if (!string.IsNullOrEmpty(ApplicationName))
                    QuaroRixConfig.ApplicationName = ApplicationName;

                if (!string.IsNullOrEmpty(DownloadFolder))
                    QuaroRixConfig.DownloadFolder = DownloadFolder;

                if (CheckInterval.HasValue)
                    QuaroRixConfig.CheckInterval = CheckInterval.Value;

                // This uses the flag rather than a null check, so an explicit null clears the list
                // instead of being ignored.
                if (ExpectedPublishersSet)
                    QuaroRixConfig.ExpectedPublishers = ExpectedPublishers;

                if (RequireSignedInstallers.HasValue)
                    QuaroRixConfig.RequireSignedInstallers = RequireSignedInstallers.Value;
            }
        }
    }
}
