/*
 * Keeps up to ten recently used servers, most recent first, as lines of the form
 * "server|mode|user|encrypt|trust" in a text file under StorageFolder. save loads the current
 * list, removes any entry for the same server ignoring case, puts the new entry on top, cuts the
 * list to the cap and rewrites the file. load accepts short lines: only the server and mode are
 * required, and missing or unparseable later fields fall back to MruEntry's defaults. clean strips
 * '|', CR and LF, so a saved value cannot break the line format.
 */
namespace LMEnterpriseTiers
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    // The dialog's list of recently used servers, most-recent first, each with the
    // authentication mode, user name and encryption posture used with it. Never holds secrets
    // (there is no password history). Lives in StorageFolder.
    public static class ConnectionMru
    {
        /// <summary>
        /// This cap is applied only in save, so a hand-edited file with more lines loads in full.
        /// </summary>
        private const int maxEntries = 10;
        private const string fileName = "ConnectionMru.txt";

        private static string storePath
        {
            get { return Path.Combine(DILMConnectConfig.StorageFolder, fileName); }
        }

        /// <summary>
        /// The field initializers are the fallbacks load uses when a line omits the encryption or
        /// trust field, or holds a value that does not parse.
        /// </summary>
        public class MruEntry
        {
            public string Server;
            public AuthMode AuthMode;
            public string UserName;
            // The posture last used with this server.
            public EncryptOption Encrypt = EncryptOption.Mandatory;
            public bool TrustServerCertificate = true;
        }

        // most-recent first; never throws - a missing or unreadable file is an empty list
        public static List<MruEntry> load()
        {
            List<MruEntry> entries = new List<MruEntry>();
            string raw;
            try { raw = File.Exists(storePath) ? File.ReadAllText(storePath) : ""; }
            catch (Exception) { return entries; }
            foreach (string line in raw.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The line itself is not trimmed. A trailing '\r' lands in the last field and is
                // removed by that field's Trim.
                string[] fields = line.Split(new char[] { '|' });
                if (fields.Length < 2) continue;
                MruEntry e = new MruEntry();
                e.Server = fields[0].Trim();
                if (e.Server == "") continue;
                e.AuthMode = parseAuthMode(fields[1].Trim());
                e.UserName = (fields.Length > 2) ? fields[2].Trim() : "";
                EncryptOption enc;
                // The encryption text must be a member name of EncryptOption. Anything else leaves
                // the entry at Mandatory.
                if (fields.Length > 3 && Enum.TryParse(fields[3].Trim(), out enc))
                    e.Encrypt = enc;
                bool trust;
                if (fields.Length > 4 && bool.TryParse(fields[4].Trim(), out trust))
                    e.TrustServerCertificate = trust;
                entries.Add(e);
            }
            return entries;
        }

        // moves (Server) to the top; entries beyond maxEntries fall off the bottom
        public static void save(string server, AuthMode authMode, string userName,
                                EncryptOption encrypt = EncryptOption.Mandatory,
                                bool trustServerCertificate = true)
        {
            // For example, "srv|1" is stored as "srv1". A server that cleans to empty is not saved
            // and leaves the file unchanged.
            server = clean(server);
            if (server == "") return;
            userName = clean(userName);
            List<MruEntry> entries = load();
            // Servers are compared ignoring case, so saving "SRV1" replaces an existing "srv1"
            // entry rather than adding a second one.
            entries.RemoveAll(delegate(MruEntry e) { return string.Equals(e.Server, server, StringComparison.OrdinalIgnoreCase); });
            entries.Insert(0, new MruEntry { Server = server, AuthMode = authMode, UserName = userName,
                                             Encrypt = encrypt, TrustServerCertificate = trustServerCertificate });
            // For example, ten existing entries plus the new one make eleven, so the oldest one at
            // index 10 is dropped.
            if (entries.Count > maxEntries) entries.RemoveRange(maxEntries, entries.Count - maxEntries);

            List<string> lines = new List<string>();
            foreach (MruEntry e in entries)
                lines.Add(e.Server + "|" + e.AuthMode.ToString() + "|" + e.UserName + "|"
                          + e.Encrypt.ToString() + "|" + e.TrustServerCertificate.ToString());
            // Write errors are ignored, so a failed save leaves the earlier file in place, with no
            // error reported.
            try
            {
                Directory.CreateDirectory(DILMConnectConfig.StorageFolder);
                File.WriteAllText(storePath, string.Join("\n", lines));
            }
            catch (Exception) {}
        }

        private static AuthMode parseAuthMode(string value)
        {
            AuthMode mode;
            // The names written by save parse back here directly.
            if (Enum.TryParse(value, out mode)) return mode;
            if (string.Equals(value, "EntraId", StringComparison.OrdinalIgnoreCase)) return AuthMode.EntraMfa;   // older value
            // Any other unknown or blank mode text reads as Windows authentication.
            return AuthMode.WindowsAuth;
        }

        private static string clean(string value)
        {
            // A null value becomes "", so callers can pass a null user name.
            return (value ?? "").Replace("|", "").Replace("\r", "").Replace("\n", "").Trim();
        }
    }
}
