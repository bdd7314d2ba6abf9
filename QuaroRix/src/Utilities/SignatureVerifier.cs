using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace QuaroRix.Utilities
{
    /// <summary>
    /// Result of an Authenticode verification of a downloaded installer, through WinVerifyTrust.
    /// </summary>
    public sealed class SignatureVerificationResult
    {
        /// <summary>True only when the signature is valid AND (when pinned) from a trusted publisher.</summary>
        public bool Trusted { get; set; }

        /// <summary>True if the file carries any Authenticode signature at all.</summary>
        public bool Signed { get; set; }

        /// <summary>Common name of the signing certificate, when it could be read.</summary>
        public string SubjectName { get; set; }

        /// <summary>Issuer of the signing certificate, when it could be read.</summary>
        public string Issuer { get; set; }

        /// <summary>The raw WinVerifyTrust status code.</summary>
        public uint WinVerifyTrustStatus { get; set; }

        /// <summary>User-facing explanation suitable for logging and for the error dialog.</summary>
        public string Message { get; set; }

        /// <summary>
        /// True if revocation checking had to be abandoned because the machine was offline,
        /// in which case Trusted is still derived from the local chain check plus the
        /// publisher pin.
        /// </summary>
        public bool RevocationNotChecked { get; set; }

        /// <summary>
        /// Single-line form for logs. The status is printed as eight hex digits, for example
        /// 0x800B0100.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "Trusted={0} Signed={1} Subject='{2}' Status=0x{3:X8}{4} — {5}",
                Trusted, Signed, SubjectName ?? "(none)", WinVerifyTrustStatus,
                RevocationNotChecked ? " (revocation not checked)" : string.Empty,
                Message);
        }
    }

    /// <summary>
    /// Wraps WinVerifyTrust for file signatures and adds an optional check of the signer's common
    /// name against a pinned list.
    /// </summary>
    public static class AuthenticodeVerifier
    {
        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// These are the HRESULT values WinVerifyTrust returns as its result. They are compared
        /// directly against the uint status.
        /// </summary>
        private const uint S_OK = 0x00000000;
        private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
        private const uint TRUST_E_BAD_DIGEST = 0x80096010;
        private const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;
        private const uint CERT_E_REVOKED = 0x800B010C;
        private const uint CERT_E_EXPIRED = 0x800B0101;
        private const uint CERT_E_REVOCATION_FAILURE = 0x800B010E;
        private const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;
        private const uint TRUST_E_SUBJECT_NOT_TRUSTED = 0x800B0004;
        private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;
        private const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;

        /// <summary>
        /// WTD_REVOKE_NONE is zero, and pass 2 also passes it as the provider flags, meaning no
        /// provider flags.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0x00000000;
        private const uint WTD_REVOKE_WHOLECHAIN = 0x00000001;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_REVOCATION_CHECK_CHAIN = 0x00000040;

        /// <summary>
        /// The field order and types must match the native structure. cbStruct tells the API which
        /// size was passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The field order must match the native WINTRUST_DATA. hWVTStateData is written by the
        /// verify call and must be passed back unchanged in the close call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// The status comes back as the return value, so last-error capture is not needed.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            IntPtr pWVTData);

        /// <summary>
        /// Verifies the Authenticode signature on <paramref name="filePath"/>.
        /// </summary>
        /// <remarks>
        /// Performs a two-pass check:
        /// 1. chain + timestamp, with revocation checked — the authoritative result;
        /// 2. if, and only if, pass 1 failed because the revocation status could not be
        ///    determined (CERT_E_REVOCATION_FAILURE, almost always meaning the machine is
        ///    offline), re-verifies with revocation checking disabled. A genuinely revoked
        ///    certificate still fails pass 1 and is blocked regardless.
        /// </remarks>
        public static SignatureVerificationResult Verify(string filePath)
        {
            // The early returns leave WinVerifyTrustStatus at zero, the S_OK value, with Trusted
            // false. Callers must test Trusted, not the status.
            var result = new SignatureVerificationResult();

            if (string.IsNullOrWhiteSpace(filePath))
            {
                result.Message = "No file path supplied for signature verification.";
                return result;
            }
            if (!File.Exists(filePath))
            {
                result.Message = "Installer not found: " + filePath;
                return result;
            }

            try
            {
                // Pass 1 — full check including revocation.
                uint status = RunWinVerifyTrust(filePath, WTD_REVOKE_WHOLECHAIN, WTD_REVOCATION_CHECK_CHAIN);

                // Pass 2 — revocation could not be checked (offline etc.). Fall back to a
                // chain-only check so the signature itself can still be reasoned about.
                if (status == CERT_E_REVOCATION_FAILURE)
                {
                    // Zero for both revocation checks and provider flags. Only an S_OK here marks
                    // revocation as unchecked. Any other code replaces the revocation failure.
                    uint fallback = RunWinVerifyTrust(filePath, WTD_REVOKE_NONE, WTD_REVOKE_NONE);
                    if (fallback == S_OK)
                    {
                        status = fallback;
                        result.RevocationNotChecked = true;
                    }
                    else
                    {
                        // Chain check failed even without revocation.
                        status = fallback;
                    }
                }

                result.WinVerifyTrustStatus = status;
                // Every other failure, such as a bad digest or an untrusted root, still counts as
                // signed.
                result.Signed = status != TRUST_E_NOSIGNATURE
                                && status != TRUST_E_SUBJECT_FORM_UNKNOWN;

                if (status != S_OK)
                {
                    result.Message = DescribeFailure(status);
                    return result;
                }

                // The signature itself is cryptographically valid. Now read who signed it.
                string subject;
                string issuer;
                string certError;
                if (!TryReadSigner(filePath, out subject, out issuer, out certError))
                {
                    // Signed validly but the cert could not be read back out. Treat the
                    // publisher as unconfirmed rather than trusted.
                    result.Message = "The signature verified but the signing certificate could not be read, "
                                     + "so the publisher could not be confirmed. " + certError;
                    return result;
                }

                result.SubjectName = subject;
                result.Issuer = issuer;

                // A null or empty list means any validly chained signature is trusted, whoever the
                // signer is.
                var pinned = QuaroRixConfig.ExpectedPublishers;
                if (pinned == null || pinned.Length == 0)
                {
                    // No pinning configured: trust = valid chain.
                    result.Trusted = true;
                    result.Message = "Signature valid. Publisher not pinned — chain checked only.";
                    return result;
                }

                // Only common names are compared, and case is ignored. A pinned entry may be a
                // bare name or a full distinguished name.
                string observed = NormalisePublisher(subject);
                bool matched = false;
                foreach (string expected in pinned)
                {
                    if (string.Equals(NormalisePublisher(expected), observed, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = true;
                        break;
                    }
                }

                if (!matched)
                {
                    var expectedList = new StringBuilder();
                    for (int i = 0; i < pinned.Length; i++)
                    {
                        // For pins A, B, C this builds "A', 'B' or 'C", and the message wraps it
                        // into 'A', 'B' or 'C'.
                        if (i > 0) expectedList.Append(i == pinned.Length - 1 ? "' or '" : "', '");
                        expectedList.Append(NormalisePublisher(pinned[i]));
                    }

                    result.Message = "This installer is signed, and the signature is valid, but it was not "
                                     + "signed by us. Expected '" + expectedList + "' but the file is signed by '"
                                     + subject + "'.";
                    return result;
                }

                result.Trusted = true;
                result.Message = result.RevocationNotChecked
                    ? "Signature valid and publisher confirmed. Revocation status could not be checked — "
                      + "the revocation server was unreachable."
                    : "Signature valid and publisher confirmed.";
                return result;
            }
            catch (Exception ex)
            {
                // Fail closed: any unexpected exception means we cannot confirm the file is
                // genuine, so it must not be treated as trusted.
                result.Trusted = false;
                result.Message = "Signature verification could not be completed: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Marshals a WINTRUST_DATA + WINTRUST_FILE_INFO pair and calls WinVerifyTrust.
        /// All unmanaged memory is freed in the finally block.
        /// </summary>
        private static uint RunWinVerifyTrust(string filePath, uint revocationChecks, uint provFlags)
        {
            IntPtr pFilePathBuf = IntPtr.Zero;
            IntPtr pFileInfo = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            bool stateOpened = false;
            var wtd = default(WINTRUST_DATA);

            try
            {
                // The path is placed in unmanaged memory so its pointer stays valid through both
                // the verify and the close calls.
                pFilePathBuf = Marshal.StringToCoTaskMemUni(filePath);

                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = pFilePathBuf,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };

                pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);

                wtd = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = revocationChecks,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFileInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = provFlags,
                    dwUIContext = 0
                };

                pData = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(wtd, pData, false);

                uint status = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);
                // This is set only after the call returns. If the call itself throws, there is no
                // state to close.
                stateOpened = true;

                // Reads back the structure so the state handle written by WinVerifyTrust is
                // carried into the close call.
                wtd = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));

                return status;
            }
            finally
            {
                // Mandatory: close the action so WinVerifyTrust releases its internal state.
                // Reuse the same structure with WTD_STATEACTION_CLOSE.
                if (stateOpened && pData != IntPtr.Zero)
                {
                    try
                    {
                        wtd.dwStateAction = WTD_STATEACTION_CLOSE;
                        // The structures hold only pointers, so no old contents need releasing
                        // before overwriting.
                        Marshal.StructureToPtr(wtd, pData, false);
                        WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);
                    }
                    catch
                    {
                    }
                }

                // Freed only after the close call, because pData points to pFileInfo, which points
                // to the path buffer.
                if (pData != IntPtr.Zero) Marshal.FreeCoTaskMem(pData);
                if (pFileInfo != IntPtr.Zero) Marshal.FreeCoTaskMem(pFileInfo);
                if (pFilePathBuf != IntPtr.Zero) Marshal.FreeCoTaskMem(pFilePathBuf);
            }
        }

        /// <summary>
        /// Reads the signer's subject/issuer out of a signed file.
        /// Kept separate from the chain check on purpose: WinVerifyTrust says whether the
        /// signature is valid, this says *who* signed it.
        /// </summary>
        private static bool TryReadSigner(string filePath, out string subject, out string issuer, out string error)
        {
            subject = null;
            issuer = null;
            error = null;

            try
            {
                // CreateFromSignedFile reads the embedded signer certificate without validating
                // it. Validity comes from the WinVerifyTrust pass.
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    subject = cert.GetNameInfo(X509NameType.SimpleName, false);
                    issuer = cert.Issuer;

                    // When there is no simple name, the full subject distinguished name is used.
                    // NormalisePublisher later extracts its CN.
                    if (string.IsNullOrWhiteSpace(subject))
                    {
                        subject = cert.Subject;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Extracts the common name from a certificate subject or issuer string.
        /// Tolerates both 'CN=Name' and bare 'Name' forms, and reversed DN ordering.
        /// </summary>
        private static string NormalisePublisher(string value)
        {
            // Returns null for blank input.
            if (string.IsNullOrWhiteSpace(value)) return null;

            string working = value.Trim();

            // If a full DN was supplied, pull out the CN component.
            int cnIndex = working.IndexOf("CN=", StringComparison.OrdinalIgnoreCase);
            if (cnIndex >= 0)
            {
                // For example, "CN=Example Ltd, O=Example, C=US" becomes "Example Ltd", and
                // "CN=\"Example, Inc.\", O=X" becomes "Example, Inc.". A quote with no closing
                // quote keeps the rest of the string.
                working = working.Substring(cnIndex + 3).Trim();
                // CN value may itself be quoted and may be followed by more DN attributes.
                if (working.StartsWith("\"", StringComparison.Ordinal))
                {
                    int close = working.IndexOf('"', 1);
                    working = close > 0 ? working.Substring(1, close - 1) : working.Substring(1);
                }
                else
                {
                    int comma = working.IndexOf(',');
                    if (comma >= 0) working = working.Substring(0, comma);
                }
            }
            else
            {
                // Bare common name supplied.
                working = working.Trim('"');
            }

            return working.Trim();
        }

        /// <summary>
        /// Maps a non-zero status to user-facing text. Unlisted codes are shown in hex.
        /// </summary>
        private static string DescribeFailure(uint status)
        {
            switch (status)
            {
                case TRUST_E_NOSIGNATURE:
                    return "This installer is not digitally signed. It will not be installed.";
                case TRUST_E_BAD_DIGEST:
                    return "This installer has been altered since it was signed. It will not be installed.";
                case CERT_E_UNTRUSTEDROOT:
                    return "This installer's signature does not chain to a trusted root. It will not be installed.";
                case CERT_E_REVOKED:
                    return "The certificate used to sign this installer has been revoked. It will not be installed.";
                case TRUST_E_EXPLICIT_DISTRUST:
                    return "This installer's signature has been explicitly distrusted on this machine. It will not be installed.";
                case TRUST_E_SUBJECT_NOT_TRUSTED:
                    return "This installer's signature was refused by local trust policy. It will not be installed.";
                case CERT_E_EXPIRED:
                    return "This installer's signing certificate has expired and the signature carries no valid timestamp. It will not be installed.";
                // Reached only when the fallback pass reports this code too.
                case CERT_E_REVOCATION_FAILURE:
                    return "The revocation status of this installer's certificate could not be determined. It will not be installed.";
                case TRUST_E_PROVIDER_UNKNOWN:
                    return "Windows could not verify this installer's signature — no trust provider was available.";
                default:
                    return string.Format("This installer's signature could not be verified (0x{0:X8}). It will not be installed.", status);
            }
        }
    }
}
