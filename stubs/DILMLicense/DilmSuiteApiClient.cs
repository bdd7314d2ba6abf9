// Stand-in for the maker's DILM Suite API client and the service behind it. Instead of calling the
// service it does the service's work in-process over JSON files in a local data folder, the one
// that the configured function URL names (relative to the program's folder, or absolute).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DILMLicense
{
    public static class DilmSuiteApiClient
    {
        private static string _dataFolder;

        public static bool IsConfigured => _dataFolder != null;

        /// <summary>The key is not checked: the stand-in serves whoever points it at its folder.</summary>
        public static void Configure(string functionUrl, string functionKey)
        {
            _dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, functionUrl);
        }

        /// <summary>
        /// notifications.json: the notices for the caller's product (or for all products, where
        /// ProductName is blank) whose start and end dates hold now; by scope priority, then
        /// priority, then newest first.
        /// </summary>
        public static Task<List<NotificationResult>> GetNotificationsAsync(string productName, string versionString, Guid registrationGuid)
        {
            return Task.Run(() =>
            {
                var now = DateTimeOffset.Now;
                return read("notifications.json")
                    .Where(n => isForProduct(n, productName))
                    .Select(n => n.ToObject<NotificationResult>())
                    .Where(n => (n.StartDate == null || n.StartDate <= now) && (n.EndDate == null || n.EndDate >= now))
                    .OrderBy(n => n.ScopePriority)
                    .ThenBy(n => n.Priority)
                    .ThenByDescending(n => n.CreatedAt)
                    .ToList();
            });
        }

        /// <summary>
        /// releases.json: the newest release of the product above the caller's version in the
        /// registration's channel (its saved preference, else the default channel), with its
        /// version parts filled in; null when there is none.
        /// </summary>
        public static Task<JObject> GetLatestReleaseAsync(string productName, string versionString, Guid registrationGuid)
        {
            return Task.Run(() =>
            {
                Version current = Version.Parse(versionString);
                string channel = channelOf(registrationGuid);
                JObject newest = null;
                Version newestVersion = current;
                foreach (JObject release in read("releases.json"))
                {
                    Version version = Version.Parse((string)release["VersionString"]);
                    string releaseChannel = (string)release["UpdateChannel"];
                    if (isForProduct(release, productName) && version > newestVersion &&
                        (string.IsNullOrEmpty(releaseChannel) || string.Equals(releaseChannel, channel, StringComparison.OrdinalIgnoreCase)))
                    {
                        newest = release;
                        newestVersion = version;
                    }
                }
                if (newest != null)
                {
                    newest["MajorVersion"] = newestVersion.Major;
                    newest["MinorVersion"] = newestVersion.Minor;
                    newest["BuildVersion"] = Math.Max(newestVersion.Build, 0);
                    newest["RevisionVersion"] = Math.Max(newestVersion.Revision, 0);
                }
                return newest;
            });
        }

        /// <summary>channels.json, as written.</summary>
        public static Task<JArray> GetUpdateChannelsAsync()
        {
            return Task.Run(() => read("channels.json"));
        }

        /// <summary>preferences.json: the registration's saved preference, or null.</summary>
        public static Task<JObject> GetUpdatePreferenceAsync(Guid registrationGuid)
        {
            return Task.Run(() => preferenceOf(registrationGuid));
        }

        /// <summary>Replaces the registration's preference, giving a new one the next id.</summary>
        public static Task<bool> SaveUpdatePreferenceAsync(JObject preference)
        {
            return Task.Run(() =>
            {
                lock (_writeLock)
                {
                    JArray preferences = read("preferences.json");
                    JToken old = preferences.FirstOrDefault(p => sameGuid(p, (Guid)preference["ProductRegistrationGuid"]));
                    if ((int)preference["UpdatePreferenceId"] == 0)
                        preference["UpdatePreferenceId"] = old != null ? (int)old["UpdatePreferenceId"]
                            : preferences.Select(p => (int)p["UpdatePreferenceId"]).DefaultIfEmpty(0).Max() + 1;
                    old?.Remove();
                    preferences.Add(preference);
                    write("preferences.json", preferences);
                    return true;
                }
            });
        }

        /// <summary>Appends one entry to history.json, stamped with the time it was recorded.</summary>
        public static Task RecordUpdateHistoryAsync(JObject entry)
        {
            return Task.Run(() =>
            {
                lock (_writeLock)
                {
                    JArray history = read("history.json");
                    entry["RecordedAt"] = DateTimeOffset.Now;
                    history.Add(entry);
                    write("history.json", history);
                }
            });
        }

        private static readonly object _writeLock = new object();

        private static string channelOf(Guid registrationGuid)
        {
            JObject preference = preferenceOf(registrationGuid);
            if (preference != null)
                return (string)preference["ChannelName"];
            return (string)read("channels.json").FirstOrDefault(c => (bool?)c["IsDefault"] == true)?["ChannelName"];
        }

        private static JObject preferenceOf(Guid registrationGuid)
        {
            return (JObject)read("preferences.json").FirstOrDefault(p => sameGuid(p, registrationGuid));
        }

        private static bool sameGuid(JToken preference, Guid registrationGuid)
        {
            return (Guid)preference["ProductRegistrationGuid"] == registrationGuid;
        }

        private static void write(string fileName, JArray items)
        {
            File.WriteAllText(Path.Combine(_dataFolder, fileName), items.ToString());
        }

        private static bool isForProduct(JToken item, string productName)
        {
            string product = (string)item["ProductName"];
            return string.IsNullOrEmpty(product) || string.Equals(product, productName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A missing file is an empty list; a missing data folder is a service that can't be reached.</summary>
        private static JArray read(string fileName)
        {
            if (!IsConfigured)
                throw new InvalidOperationException("DilmSuiteApiClient is not configured.");
            if (!Directory.Exists(_dataFolder))
                throw new DirectoryNotFoundException("The DILM Suite API data folder was not found: " + _dataFolder);
            string path = Path.Combine(_dataFolder, fileName);
            return File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
        }
    }
}
