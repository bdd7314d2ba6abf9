using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
 
namespace DILMNotification
{
    /// <summary>
    /// Hides update notices for versions already installed and keeps only the newest pending one.
    /// </summary>
    public static class UpdateNotificationFilter
    {
        /// <summary>
        /// The URL prefix that identifies update notifications.
        /// </summary>
        private const string UpdateUrlPrefix = "quarorix://";
        
        /// <summary>
        /// Regex to extract version from title like "test 4.1.0.2 is now available!"
        /// </summary>
        private static readonly Regex VersionInTitleRegex = new Regex(
            @"(\d+\.\d+\.\d+\.\d+)\s+is\s+now",
            RegexOptions.Compiled);
        
        /// <summary>
        /// Filters notifications to remove stale update notifications.
        /// </summary>
        /// <param name="notifications">The notifications to filter.</param>
        /// <param name="currentVersionString">The current app version string (e.g., "4.1.0.0").</param>
        /// <returns>Filtered list with stale update notifications removed.</returns>
        public static List<Notification> FilterUpdateNotifications(
            IEnumerable<Notification> notifications,
            string currentVersionString)
        {
            if (notifications == null)
                return new List<Notification>();
            
            // An unparsable current version turns off all update filtering, and the input is
            // returned unchanged as a list.
            if (!TryParseVersion(currentVersionString, out var currentVersion))
                return notifications.ToList();
            
            var result = new List<Notification>();
            Notification latestUpdate = null;
            Version latestUpdateVersion = null;
            
            foreach (var notification in notifications)
            {
                if (!IsUpdateNotification(notification))
                {
                    // Not an update notification, keep it
                    result.Add(notification);
                    continue;
                }
                
                // Try to extract version from title
                if (!TryExtractVersionFromTitle(notification.Title, out var updateVersion))
                {
                    // Can't determine version, keep it (safe fallback)
                    result.Add(notification);
                    continue;
                }
                
                // Check if this is a newer version than running
                if (updateVersion <= currentVersion)
                {
                    // Already on this version or newer - discard
                    continue;
                }
                
                // Track the latest candidate
                if (latestUpdateVersion == null || updateVersion > latestUpdateVersion)
                {
                    latestUpdateVersion = updateVersion;
                    latestUpdate = notification;
                }
            }
            
            // Add the latest applicable update notification (if any)
            if (latestUpdate != null)
                result.Add(latestUpdate);
            
            return result;
        }
        
        /// <summary>
        /// Checks if a notification is an update notification based on ActionUrl.
        /// </summary>
        public static bool IsUpdateNotification(Notification notification)
        {
            if (notification == null || string.IsNullOrEmpty(notification.ActionUrl))
                return false;
            
            return notification.ActionUrl.StartsWith(UpdateUrlPrefix, StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// Extracts version from notification title.
        /// Pattern expected: "... {version} is now available! ..."
        /// </summary>
        /// <param name="title">The notification title.</param>
        /// <param name="version">The extracted version if found.</param>
        /// <returns>True if version was found and parsed successfully.</returns>
        public static bool TryExtractVersionFromTitle(string title, out Version version)
        {
            version = null;
            
            if (string.IsNullOrEmpty(title))
                return false;
            
            var match = VersionInTitleRegex.Match(title);
            if (!match.Success)
                return false;
            
            return TryParseVersion(match.Groups[1].Value, out version);
        }
        
        /// <summary>
        /// Parses a version string.
        /// </summary>
        private static bool TryParseVersion(string versionString, out Version version)
        {
            version = null;
            
            if (string.IsNullOrEmpty(versionString))
                return false;
            
            return Version.TryParse(versionString, out version);
        }
    }
}
