using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
 
namespace DILMNotification
{
    /// <summary>
    /// Stores per-user read and dismissed keys in two DPAPI-encrypted JSON files. Each set loads
    /// lazily once and then lives in memory; every change that alters a set rewrites its whole
    /// file, unless that file was there but could not be read.
    /// </summary>
    public static class DismissalTracker
    {
        private const string DismissalFileName = "dismissals.dat";
        private const string ReadFileName = "read_notifications.dat";
    
        /// <summary>
        /// Storage folder path. Uses DILMNotificationConfig.DismissalStorageFolder.
        /// </summary>
        private static string StorageFolder
        {
            get
            {
                // Lock configuration on first use
                DILMNotificationConfig.Lock();
                return DILMNotificationConfig.DismissalStorageFolder;
            }
        }
    
        private static string DismissalFilePath => Path.Combine(StorageFolder, DismissalFileName);
        private static string ReadFilePath => Path.Combine(StorageFolder, ReadFileName);
    
        private static readonly object _lock = new object();
        private static HashSet<string> _dismissedKeys;
        private static HashSet<string> _readKeys;
        // Set when a file exists but could not be read, so this session does not save over it.
        private static bool _dismissedUnreadable;
        private static bool _readUnreadable;
    
        #region Read/Unread Tracking
    
        /// <summary>
        /// Checks if a notification has been marked as read.
        /// </summary>
        public static bool IsRead(Notification notification)
        {
            if (notification == null)
                return false;
            return IsRead(notification.DismissalKey);
        }
    
        /// <summary>
        /// Checks if a notification with the given key has been marked as read.
        /// </summary>
        public static bool IsRead(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
    
            EnsureReadLoaded();
            lock (_lock)
            {
                // EnsureReadLoaded ran outside the lock, but the double-checked load means
                // _readKeys is set by this point.
                return _readKeys.Contains(key);
            }
        }
    
        /// <summary>
        /// Marks a notification as read.
        /// </summary>
        public static void MarkAsRead(Notification notification)
        {
            if (notification == null)
                return;
            MarkAsRead(notification.DismissalKey);
        }
    
        /// <summary>
        /// Marks a notification with the given key as read.
        /// </summary>
        public static void MarkAsRead(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;
    
            EnsureReadLoaded();
            lock (_lock)
            {
                // HashSet.Add returns false for a duplicate, so marking an item twice does not
                // write the file again.
                if (_readKeys.Add(key))
                    SaveRead();
            }
        }
    
        /// <summary>
        /// Marks a notification as unread.
        /// </summary>
        public static void MarkAsUnread(Notification notification)
        {
            if (notification == null)
                return;
            MarkAsUnread(notification.DismissalKey);
        }
    
        /// <summary>
        /// Marks a notification with the given key as unread.
        /// </summary>
        public static void MarkAsUnread(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;
    
            EnsureReadLoaded();
            lock (_lock)
            {
                if (_readKeys.Remove(key))
                    SaveRead();
            }
        }
    
        /// <summary>
        /// Gets the count of unread notifications from the provided collection.
        /// </summary>
        public static int GetUnreadCount(IEnumerable<Notification> notifications)
        {
            if (notifications == null)
                return 0;
    
            int count = 0;
            EnsureReadLoaded();
            lock (_lock)
            {
                foreach (var n in notifications)
                {
                    // A null notification in the sequence throws here; this method checks only the
                    // sequence itself for null.
                    if (!_readKeys.Contains(n.DismissalKey))
                        count++;
                }
            }
            return count;
        }
    
        /// <summary>
        /// Marks all read notifications as unread (clears read history).
        /// </summary>
        public static void ClearAllRead()
        {
            lock (_lock)
            {
                // This replaces the set without loading it first; it also acts as the first load,
                // and it overwrites the file even if the file was never read.
                _readKeys = new HashSet<string>();
                _readUnreadable = false;
                SaveRead();
            }
        }
    
        #endregion
    
        #region Dismissal Tracking
    
        /// <summary>
        /// Checks if a notification has been dismissed.
        /// </summary>
        public static bool IsDismissed(Notification notification)
        {
            if (notification == null)
                return false;
            return IsDismissed(notification.DismissalKey);
        }
    
        /// <summary>
        /// Checks if a notification with the given key has been dismissed.
        /// </summary>
        public static bool IsDismissed(string dismissalKey)
        {
            if (string.IsNullOrEmpty(dismissalKey))
                return false;
    
            EnsureLoaded();
            lock (_lock)
            {
                return _dismissedKeys.Contains(dismissalKey);
            }
        }
    
        /// <summary>
        /// Marks a notification as dismissed.
        /// </summary>
        public static void Dismiss(Notification notification)
        {
            if (notification == null)
                return;
            Dismiss(notification.DismissalKey);
        }
    
        /// <summary>
        /// Marks a notification with the given key as dismissed.
        /// </summary>
        public static void Dismiss(string dismissalKey)
        {
            if (string.IsNullOrEmpty(dismissalKey))
                return;
    
            EnsureLoaded();
            lock (_lock)
            {
                if (_dismissedKeys.Add(dismissalKey))
                    Save();
            }
        }
    
        /// <summary>
        /// Removes a dismissal (allows notification to show again).
        /// </summary>
        public static void Undismiss(Notification notification)
        {
            if (notification == null)
                return;
            Undismiss(notification.DismissalKey);
        }
    
        /// <summary>
        /// Removes a dismissal by key.
        /// </summary>
        public static void Undismiss(string dismissalKey)
        {
            if (string.IsNullOrEmpty(dismissalKey))
                return;
    
            EnsureLoaded();
            lock (_lock)
            {
                if (_dismissedKeys.Remove(dismissalKey))
                    Save();
            }
        }
    
        /// <summary>
        /// Clears all dismissed notifications.
        /// </summary>
        public static void ClearAll()
        {
            lock (_lock)
            {
                _dismissedKeys = new HashSet<string>();
                _dismissedUnreadable = false;
                Save();
            }
        }
    
        /// <summary>
        /// Gets all currently dismissed notification keys.
        /// </summary>
        public static IEnumerable<string> GetDismissedKeys()
        {
            EnsureLoaded();
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it without holding the lock while other
                // threads change the set.
                return new List<string>(_dismissedKeys);
            }
        }
    
        /// <summary>
        /// Gets the count of dismissed notifications.
        /// </summary>
        public static int DismissedCount
        {
            get
            {
                EnsureLoaded();
                lock (_lock)
                {
                    return _dismissedKeys.Count;
                }
            }
        }
    
        /// <summary>
        /// Filters a collection to only include non-dismissed notifications.
        /// </summary>
        public static List<Notification> FilterDismissed(IEnumerable<Notification> notifications)
        {
            var result = new List<Notification>();
    
            if (notifications == null)
                return result;
    
            EnsureLoaded();
            lock (_lock)
            {
                foreach (var n in notifications)
                {
                    if (!_dismissedKeys.Contains(n.DismissalKey))
                        result.Add(n);
                }
            }
    
            return result;
        }
    
        #endregion
    
        #region Private Helpers - Dismissal
    
        private static void EnsureLoaded()
        {
            if (_dismissedKeys != null)
                return;
    
            lock (_lock)
            {
                // Second check inside the lock, so two threads racing on first use load the file
                // only once.
                if (_dismissedKeys != null)
                    return;
                _dismissedKeys = Load();
            }
        }
    
        private static HashSet<string> Load()
        {
            try
            {
                if (!File.Exists(DismissalFilePath))
                    return new HashSet<string>();
    
                var encryptedData = File.ReadAllBytes(DismissalFilePath);
                // CurrentUser scope ties the file to the Windows user. Another user, or a file
                // that cannot be decrypted, drops into a catch and yields an empty set.
                var decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(decryptedData);
                // The JSON text "null" deserializes to null, so it is treated as an empty list.
                var list = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                return new HashSet<string>(list);
            }
            catch (CryptographicException)
            {
                return new HashSet<string>();
            }
            catch (JsonException)
            {
                return new HashSet<string>();
            }
            catch (IOException)
            {
                _dismissedUnreadable = true;
                return new HashSet<string>();
            }
            catch (Exception)
            {
                return new HashSet<string>();
            }
        }
    
        private static void Save()
        {
            if (_dismissedUnreadable)
                return;
            try
            {
                EnsureStorageFolder();
                // Callers hold _lock, so the set is copied without a concurrent change. A failed
                // write leaves the in-memory set changed but the file on disk older.
                var list = new List<string>(_dismissedKeys);
                var json = JsonConvert.SerializeObject(list);
                var jsonBytes = Encoding.UTF8.GetBytes(json);
                var encryptedData = ProtectedData.Protect(jsonBytes, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(DismissalFilePath, encryptedData);
            }
            catch
            {
                // Silently fail - dismissals are not critical
            }
        }
    
        private static void EnsureStorageFolder()
        {
            // CreateDirectory also makes missing parent folders.
            if (!Directory.Exists(StorageFolder))
                Directory.CreateDirectory(StorageFolder);
        }
    
        #endregion
    
        #region Private Helpers - Read Tracking
    
        private static void EnsureReadLoaded()
        {
            if (_readKeys != null)
                return;
    
            lock (_lock)
            {
                if (_readKeys != null)
                    return;
                _readKeys = LoadRead();
            }
        }
    
        private static HashSet<string> LoadRead()
        {
            try
            {
                if (!File.Exists(ReadFilePath))
                    return new HashSet<string>();
    
                // Same format and user scope as the dismissals file, but kept separately so
                // clearing one set leaves the other.
                var encryptedData = File.ReadAllBytes(ReadFilePath);
                var decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(decryptedData);
                var list = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                return new HashSet<string>(list);
            }
            catch (CryptographicException)
            {
                return new HashSet<string>();
            }
            catch (JsonException)
            {
                return new HashSet<string>();
            }
            catch (IOException)
            {
                _readUnreadable = true;
                return new HashSet<string>();
            }
            catch (Exception)
            {
                return new HashSet<string>();
            }
        }
    
        private static void SaveRead()
        {
            if (_readUnreadable)
                return;
            try
            {
                EnsureStorageFolder();
                var list = new List<string>(_readKeys);
                var json = JsonConvert.SerializeObject(list);
                var jsonBytes = Encoding.UTF8.GetBytes(json);
                var encryptedData = ProtectedData.Protect(jsonBytes, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(ReadFilePath, encryptedData);
            }
            catch
            {
                // Silently fail - read tracking is not critical
            }
        }
    
        #endregion
    }
}
