namespace LMEnterpriseTiers
{
    using System;
    using System.IO;

    // The one place where the location of per-user state (saved connections, settings) is
    // decided. By default it is the per-user local application data folder of the account the
    // program runs as.
    public static class DILMConnectConfig
    {
        private const string _defaultApplicationName = "DILMConnect";

        private static string _applicationName = _defaultApplicationName;
        /// <summary>
        /// Null means not set, and the getters treat an empty string the same way.
        /// </summary>
        private static string _storageFolder = null;
        private static string _suiteStorageFolder = null;

        public static string ApplicationName
        {
            get { return _applicationName; }
            set
            {
                // Whitespace-only names are rejected and valid names are stored trimmed, so the
                // default folders always end in a real name.
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("ApplicationName cannot be null or empty.");
                _applicationName = value.Trim();
            }
        }

        public static string StorageFolder
        {
            get
            {
                // Explicit folder wins
                if (!string.IsNullOrEmpty(_storageFolder))
                    return _storageFolder;

                // Default: per-user settings folder under the application name
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    _applicationName
                );
            }
            // Setting null or "" returns to the default folder. A non-empty value is used exactly
            // as given, untrimmed.
            set { _storageFolder = value; }
        }

        // Per-user suite folder shared by the DILM Suite applications. Distinct from
        // StorageFolder on purpose: per-app state stays under the app's own name, shared state
        // lives under a suite-owned name.
        public static string SuiteStorageFolder
        {
            get
            {
                if (!string.IsNullOrEmpty(_suiteStorageFolder))
                    return _suiteStorageFolder;

                // The folder name is fixed, so it does not follow ApplicationName the way
                // StorageFolder does.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DILMSuite"
                );
            }
            set { _suiteStorageFolder = value; }
        }

        // Sentinel database name meaning "the login's default database".
        public const string DefaultDatabase = "<default>";

        public static bool isDefaultDatabase(string databaseName)
        {
            // Null becomes "", and the name is trimmed and compared case-insensitively, so "
            // <Default> " also counts as the sentinel.
            return string.Equals((databaseName ?? "").Trim(), DefaultDatabase, StringComparison.OrdinalIgnoreCase);
        }

        public static void Initialize(string applicationName)
        {
            // The ApplicationName setter throws on a blank name, so Initialize does too.
            ApplicationName = applicationName;
        }
    }
}
