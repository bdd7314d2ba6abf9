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
