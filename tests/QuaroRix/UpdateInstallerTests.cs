/*
 * Tests for the update installer. Each test builds a real zip with SharpZipLib whose entries each
 * hold three bytes, then passes it to UpdateInstaller.InstallAndExit or
 * ZipExtractor.ExtractAndFindMsi. The tests check that an unsigned installer is rejected and
 * cleaned up before anything runs, that an archive with no installer is an error, and that
 * extraction stays inside the target folder.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using QuaroRix;
using QuaroRix.Models;
using QuaroRix.Services;
using QuaroRix.Utilities;
using Xunit;

namespace Tests.QuaroRix
{
    public class UpdateInstallerTests
    {
        /// <summary>
        /// Always writes update.zip, so a second call in the same folder replaces the first
        /// archive.
        /// </summary>
        private static string Zip(string folder, params string[] entries)
        {
            string path = Path.Combine(folder, "update.zip");
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                foreach (string entry in entries)
                {
                    zip.PutNextEntry(new ZipEntry(entry));
                    zip.Write(new byte[] { 1, 2, 3 }, 0, 3);
                }
            }
            return path;
        }

        [Fact]
        public void An_unverified_installer_is_deleted_and_nothing_runs()
        {
            // The config is static and shared across tests, so it is reset to its defaults first.
            QuaroRixConfig.Reset();
            string folder = TestData.NewFolder();
            string zip = Zip(folder, "setup.msi");
            var installer = new UpdateInstaller();
            bool started = false;
            // This flag only flips if the install reaches the point where it is about to start.
            installer.BeforeInstall += (s, e) => started = true;

            InstallResult result = installer.InstallAndExit(new UpdateInfo(), zip, true);

            Assert.True(result.Untrusted);
            Assert.False(result.Success);
            Assert.False(result.Signature.Trusted);
            Assert.False(started);
            // The test expects rejection to delete both the downloaded archive and the installer
            // extracted next to it.
            Assert.False(File.Exists(zip));
            Assert.False(File.Exists(Path.Combine(folder, "update", "setup.msi")));
        }

        [Fact]
        public void An_archive_without_an_installer_is_an_error()
        {
            InstallResult result = new UpdateInstaller().InstallAndExit(new UpdateInfo(), Zip(TestData.NewFolder(), "readme.txt"), true);
            Assert.False(result.Success);
            // With no installer to check, this is an ordinary error rather than a trust failure.
            Assert.False(result.Untrusted);
            Assert.NotNull(result.ErrorMessage);
        }

        [Fact]
        public void ZipExtractor_finds_the_msi_and_skips_entries_outside_the_folder()
        {
            string folder = TestData.NewFolder();
            string target = Path.Combine(folder, "out");
            // The "../" entry tests that entries resolving outside the target folder are skipped
            // rather than written.
            string msi = ZipExtractor.ExtractAndFindMsi(Zip(folder, "docs/readme.txt", "bin/Setup.MSI", "../escaped.txt"), target, null);

            Assert.Equal(Path.Combine(target, "bin", "Setup.MSI"), msi);
            Assert.True(File.Exists(Path.Combine(target, "docs", "readme.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
            // The escaped entry must not be flattened into the target folder either.
            Assert.False(File.Exists(Path.Combine(target, "escaped.txt")));
        }
    }
}
