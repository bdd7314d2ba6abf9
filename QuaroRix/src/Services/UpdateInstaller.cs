using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using QuaroRix.Models;
using QuaroRix.Utilities;

namespace QuaroRix.Services
{
    /// <summary>Outcome of an install attempt; on Success the application is exiting.</summary>
    public class InstallResult
    {
        public bool Success { get; set; }

        /// <summary>The installer failed signature verification; it was deleted and nothing ran.</summary>
        public bool Untrusted { get; set; }

        /// <summary>The verification behind Untrusted.</summary>
        public SignatureVerificationResult Signature { get; set; }

        /// <summary>The user refused the elevation prompt.</summary>
        public bool UacCancelled { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Runs a downloaded update: unzips it when needed, verifies the installer's Authenticode
    /// signature when QuaroRixConfig.RequireSignedInstallers is on, starts msiexec elevated and
    /// exits the application.
    /// </summary>
    public class UpdateInstaller
    {
        private const int ERROR_CANCELLED = 1223;

        /// <summary>Raised once the installer has passed its checks, just before it starts.</summary>
        public event EventHandler BeforeInstall;

        public UpdateInstaller()
        {
            QuaroRixConfig.Lock();
        }

        /// <param name="passive">True runs msiexec with a progress bar only (/passive); false with its full UI.</param>
        public InstallResult InstallAndExit(UpdateInfo updateInfo, string filePath, bool passive)
        {
            try
            {
                string installerPath = filePath;
                if (ZipExtractor.IsZipFile(filePath))
                {
                    installerPath = ZipExtractor.ExtractAndFindMsi(filePath,
                        Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath)), null);
                    if (installerPath == null)
                        return new InstallResult { ErrorMessage = "The update archive holds no installer (.msi)." };
                }

                if (QuaroRixConfig.RequireSignedInstallers)
                {
                    SignatureVerificationResult signature = AuthenticodeVerifier.Verify(installerPath);
                    if (!signature.Trusted)
                    {
                        File.Delete(installerPath);
                        if (File.Exists(filePath))
                            File.Delete(filePath);
                        return new InstallResult { Untrusted = true, Signature = signature, ErrorMessage = signature.Message };
                    }
                }

                BeforeInstall?.Invoke(this, EventArgs.Empty);
                Process.Start(new ProcessStartInfo("msiexec.exe",
                    "/i \"" + installerPath + "\"" + (passive ? " /passive" : ""))
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
                Application.Exit();
                return new InstallResult { Success = true };
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
            {
                return new InstallResult { UacCancelled = true, ErrorMessage = ex.Message };
            }
            catch (Exception ex)
            {
                return new InstallResult { ErrorMessage = ex.Message };
            }
        }
    }
}
