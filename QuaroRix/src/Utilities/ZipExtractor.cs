/*
 * Unpacks every file entry of a ZIP archive into a folder, optionally with a password, and reports
 * where an MSI landed. Entries whose resolved path falls outside the target folder are skipped,
 * and missing folders are created along the way.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace QuaroRix.Utilities
{
    public static class ZipExtractor
    {
        public static string ExtractAndFindMsi(string zipPath, string extractPath, string password)
        {
            if (string.IsNullOrEmpty(zipPath))
                throw new ArgumentNullException("zipPath");

            if (!File.Exists(zipPath))
                throw new FileNotFoundException("ZIP file not found.", zipPath);

            if (!Directory.Exists(extractPath))
                Directory.CreateDirectory(extractPath);

            string msiPath = null;
            // A trailing separator is forced so a sibling such as C:\out2 does not pass the prefix
            // test for C:\out.
            string rootPath = Path.GetFullPath(extractPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                              + Path.DirectorySeparatorChar;

            using (var zip = new ZipFile(zipPath))
            {
                if (!string.IsNullOrEmpty(password))
                    zip.Password = password;

                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsFile) continue;

                    string fullPath = Path.Combine(extractPath, entry.Name);

                    // Skip entries that would land outside the extraction folder.
                    if (!Path.GetFullPath(fullPath).StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string dir = Path.GetDirectoryName(fullPath);

                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    // File.Create truncates any existing file at that path, so extracting again
                    // into the same folder replaces earlier copies.
                    using (var zs = zip.GetInputStream(entry))
                    using (var fs = File.Create(fullPath))
                    {
                        zs.CopyTo(fs);
                    }

                    // Each .msi match overwrites the last, so with several the path of the last
                    // one extracted is returned.
                    if (Path.GetExtension(fullPath).Equals(".msi", StringComparison.OrdinalIgnoreCase))
                        msiPath = fullPath;
                }
            }

            // Null when the archive holds no .msi file.
            return msiPath;
        }

        /// <summary>
        /// Decides by extension alone; the file's contents and existence are not checked.
        /// </summary>
        public static bool IsZipFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            return Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase);
        }
    }
}
