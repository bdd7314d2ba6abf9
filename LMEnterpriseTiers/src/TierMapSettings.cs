using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace LMEnterpriseTiers
{
    /// <summary>
    /// The connection used to reach a connection-tier mapping database: server, database, auth mode,
    /// encryption. The password is never part of this object - it lives in TierMapSession.
    /// </summary>
    public class TierMapSettings
    {
        /// <summary>The mapping database's own server.</summary>
        public string Server { get; set; }

        /// <summary>The mapping database's name - the reserved default keyword (see
        /// DILMConnectConfig.isDefaultDatabase) means the server's default database.</summary>
        public string Database { get; set; }

        /// <summary>How to authenticate to the mapping database's own server.</summary>
        public AuthMode AuthMode { get; set; }

        /// <summary>Encrypt option for the mapping database's own server.</summary>
        public EncryptOption Encrypt { get; set; }

        /// <summary>True to trust the server's certificate (encrypted mode only).</summary>
        public bool TrustServerCertificate { get; set; }

        /// <summary>Login (or Entra identity) for the mapping connection - never the password.</summary>
        public string UserName { get; set; }

        public TierMapSettings()
        {
            Server                 = "";
            Database               = "";
            AuthMode               = AuthMode.WindowsAuth;
            Encrypt                = EncryptOption.Mandatory;
            // Trusting the certificate by default matches the table's trustServerCertificate
            // default of 1; it has no effect under Strict encryption.
            TrustServerCertificate = true;
            UserName               = "";
        }

        /// <summary>True once both the server and the database are filled in.</summary>
        public bool IsConfigured => (Server ?? "").Trim() != "" && (Database ?? "").Trim() != "";
    }

    /// <summary>
    /// Local persistence for the tier-mapping connection, stored as key=value lines in
    /// TierMapSettings.txt under DILMConnectConfig.SuiteStorageFolder.
    /// Generic by reflecting over TierMapSettings's public properties, so a setting added there later
    /// persists here too with no further change. The password is never written here.
    /// </summary>
    public static class TierMapSettingsStore
    {
        private const string fileName = "TierMapSettings.txt";   // key=value text file name under DILMConnectConfig.SuiteStorageFolder
        private static string storePath => System.IO.Path.Combine(DILMConnectConfig.SuiteStorageFolder, fileName);

        public static TierMapSettings load()
        {
            var settings = new TierMapSettings();

            string[] lines;
            try
            {
                // A missing file gives an empty string, so load returns all defaults; any read
                // error does the same.
                string raw = System.IO.File.Exists(storePath) ? System.IO.File.ReadAllText(storePath) : "";
                // Splitting on '\n' alone leaves a trailing '\r' on CRLF files; the Trim below
                // removes it.
                lines = raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception)
            {
                return settings;
            }

            var propsByName = writableProperties();

            foreach (string line in lines)
            {
                int split = line.IndexOf('=');
                // A line with no '=' or with '=' first has no key and is skipped.
                if (split <= 0)
                    continue;

                string key   = line.Substring(0, split).Trim();
                // Only the first '=' splits, so values may themselves contain '='.
                string value = line.Substring(split + 1).Trim();

                if (propsByName.TryGetValue(key, out PropertyInfo prop))
                {
                    try
                    {
                        TypeConverter converter = TypeDescriptor.GetConverter(prop.PropertyType);
                        // Each property is converted independently, so one bad value, such as an
                        // unknown AuthMode name, leaves only that property at its default.
                        prop.SetValue(settings, converter.ConvertFromInvariantString(value));
                    }
                    catch (Exception)
                    {
                        // ignore unparseable values; keep default
                    }
                }
            }

            return settings;
        }

        public static void save(TierMapSettings settings)
        {
            if (settings == null)
                return;

            var lines = new List<string>();
            foreach (PropertyInfo prop in writableProperties().Values)
            {
                string value;
                try
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(prop.PropertyType);
                    value = converter.ConvertToInvariantString(prop.GetValue(settings));
                }
                catch (Exception)
                {
                    continue;
                }

                // Line breaks are removed so a value cannot split into an extra key=value line on
                // reload.
                value = (value ?? "").Replace("\r", "").Replace("\n", "");
                lines.Add($"{prop.Name}={value}");
            }

            try
            {
                System.IO.Directory.CreateDirectory(DILMConnectConfig.SuiteStorageFolder);
                // The whole file is rewritten each time, so keys for properties no longer on
                // TierMapSettings are dropped.
                System.IO.File.WriteAllText(storePath, string.Join("\n", lines));
            }
            catch (Exception)
            {
                // ignore - whatever was there before is still in effect
            }
        }

        private static Dictionary<string, PropertyInfo> writableProperties()
        {
            // Keys are matched case-insensitively, so a hand-edited "server=" still loads into
            // Server.
            var map = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo prop in typeof(TierMapSettings).GetProperties())
            {
                // Read-only properties such as IsConfigured and indexers are excluded, so they are
                // neither written nor loaded.
                if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                    map[prop.Name] = prop;
            }
            return map;
        }
    }
}
