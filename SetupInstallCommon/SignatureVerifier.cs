using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using NLog;

namespace SetupInstallCommon;

/// <summary>
/// Provides utilities for verifying the digital signature of installer executables using the Windows WinVerifyTrust API.
/// Use this class to check that an MSI file is signed and the signature is valid before installation.
/// This class is used by installer itself and a helper executable so it shouldn't depends on other libraries to make it lightweight.
/// <para>
/// <b>Certificate Validation Policy:</b>
/// All executables distributed with DrasaTor use the following policy for signature verification:
/// <list type="bullet">
///   <item>
///     <description>
///       <b>Offline and Online:</b> Certificate revocation is not checked when offline.
///       When online, revocation is checked for the whole certificate chain.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Certificate Quality and Certificate Expiration Dates: Not checked.</b>
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Trusted Root Certificate Authority:</b> A certificate is only considered valid if its subject name
///       is <b>DRASATOR, INC.</b> to ensure it matches the expected list of trusted certificates.
///     </description>
///   </item>
/// </list>
/// </para>
/// </summary>
public static class SignatureVerifier {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA {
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

        public WINTRUST_DATA(IntPtr pFileInfo, bool isOffline) {
            // cbStruct must match the native structure size for WinVerifyTrust to accept the data;
            // adding or reordering fields breaks the call.
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>();
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = 2; // WTD_UI_NONE
            // Offline skips revocation checks, since they cannot be completed without network
            // access. Online checks revocation for the whole chain.
            fdwRevocationChecks = isOffline ? (uint)0x0 : 1; // WTD_REVOKE_NONE : WTD_REVOKE_WHOLECHAIN
            dwUnionChoice = 1; // WTD_CHOICE_FILE
            pFile = pFileInfo;
            // With IGNORE, no state handle is kept, so no closing call with WTD_STATEACTION_CLOSE
            // is needed afterwards.
            dwStateAction = 0; // WTD_STATEACTION_IGNORE
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = 0;
            dwUIContext = 0;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO {
        public uint cbStruct;
        /// <summary>
        /// Marshalled as a pointer to a Unicode string by StructureToPtr. That native copy is
        /// released by DestroyStructure in Verify.
        /// </summary>
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string filePath) {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>();
            pcwszFilePath = filePath;
            hFile = IntPtr.Zero;
            pgKnownSubject = IntPtr.Zero;
        }
    }

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
        ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// The standard Authenticode verification action.
    /// </summary>
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const string ValidSubjectName = "DRASATOR, INC.";
    /// <summary>
    /// The comparison is case-insensitive, so "DrasaTor, Inc." would also match.
    /// </summary>
    private static HashSet<string> s_trustedSubjects { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ValidSubjectName };

    private static string NormalizeHex(string s) => s.Replace(" ", "").ToUpperInvariant();
    
    /// <summary>
    /// Verifies the authenticity of the specified file using its digital signature.
    /// </summary>
    public static bool Verify(string filePath, bool isOffline, NLog.ILogger logger) {
        var methodName = $"{nameof(SignatureVerifier)}.{nameof(Verify)}";
        var maskedFilePath = Util.MaskUserNameInUserProfileRelatedPath(filePath);

        try {
            // Step one: the OS validates the signature and chain. Step two below checks the signer
            // name, because a valid chain alone does not say who signed.
            var (statusResult, verifyResult, statusText) = Verify(filePath, isOffline, logger, maskedFilePath);
            if(!verifyResult) {
                logger?.Error($"{methodName}: Signature verification failed for invalid status, path {maskedFilePath}. Status: {statusText}");
                return false;
            }

            // But Verify with only the first step can't prevent from which cert subject name come from who!
            // We need to check whether the cert have a known subject.
            var (thumbprint, subject, publicKey) = GetCertInfo(filePath, logger, maskedFilePath); // Thumbprint (SHA-1) and public key (SHA-256) are normalized to HEX.
            // Only the subject simple name is compared. Thumbprint and public key hash are used
            // only for logging, so a renewed certificate with the same subject passes.
            if(s_trustedSubjects.Contains(subject)) {
                return true;
            }

            // An empty subject from a failed GetCertInfo also ends here, so an extraction error is
            // reported as untrusted.
            logger?.Error($"{methodName}: Signature verification failed, certificate with thumbprint {thumbprint}, subject {subject} and public key {publicKey} are not in the trusted list for file {maskedFilePath}.");
            return false;
        }
        catch(Exception ex) {
            logger?.Error(ex, $"{methodName}: Exception occurred during signature verification for file {maskedFilePath}.");
            return false;
        }
    }

    private static string GetPublicKeySha256Hex(X509Certificate2 cert) {
        // Get the public key in DER format, and compute the SHA256 on bytes.
        var publicKey = cert.PublicKey.EncodedKeyValue.RawData;
        return Convert.ToHexString(SHA256.HashData(publicKey));
    }

    // Perform signature and certificate verification using the Windows WinVerifyTrust API.
    private static (uint statusResult, bool verifyResult, string statusText) Verify(string filePath, bool isOffline, NLog.ILogger logger, string maskedFilePath) {
        // HRESULTs are compared as uint because WinVerifyTrust is declared to return uint; for
        // example TRUST_E_NOSIGNATURE is 0x800B0100 and not a negative int.
        const uint S_OK = 0;
        const uint TRUST_E_NOSIGNATURE = 0x800B0100;
        const uint CERT_E_EXPIRED = 0x800B0101;
        const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;
        const uint CERT_E_INVALID_SIGNATURE = 0x80096002;

        IntPtr fileInfoPtr = IntPtr.Zero;
        try {
            uint result = 0;
            var fileInfo = new WINTRUST_FILE_INFO(filePath);

            // The file info is passed by pointer through pFile, so it is copied to unmanaged
            // memory that stays fixed during the call.
            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WINTRUST_DATA(fileInfoPtr, isOffline);
            result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

            // Only S_OK counts as verified. Any other code, known or not, fails.
            bool verificationResult = result == S_OK;
            string statusText = result switch {
                S_OK => "Valid",
                TRUST_E_NOSIGNATURE => "No signature",
                CERT_E_UNTRUSTEDROOT => "Untrusted root",
                CERT_E_INVALID_SIGNATURE => "Invalid signature",
                CERT_E_EXPIRED => "Certificate expired",
                _ => $"Unknown error: 0x{result:X}"
            };

            return (result, verificationResult, statusText);
        }
        catch(Exception ex) {
            logger?.Error(ex, $"Exception occurred while verifying signature for file {maskedFilePath}.");
            // uint.MaxValue marks the exception path, so it cannot be confused with a status
            // returned by the API.
            return (uint.MaxValue, false, $"Exception occurred: {ex.Message}");
        }
        finally {
            if(fileInfoPtr != IntPtr.Zero) {
                // Frees the native string created for pcwszFilePath before the block itself;
                // freeing only the block would leak that string.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }

    private static (string thumbprint, string subject, string publicKey) GetCertInfo(string filePath, NLog.ILogger logger, string maskedFilePath) {
        try {
            // Reads the signer certificate embedded in the file; this does not validate it, which
            // is why Verify runs WinVerifyTrust first.
            using var cert1 = X509Certificate.CreateFromSignedFile(filePath);
            using var cert2 = new X509Certificate2(cert1);
            var thumbprint = cert2.Thumbprint ?? string.Empty;
            thumbprint = string.IsNullOrEmpty(thumbprint) ? string.Empty : NormalizeHex(thumbprint);
            // The simple name is typically the subject CN; the false argument selects the subject
            // rather than the issuer.
            var subject = cert2.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty;
            var publicKey = GetPublicKeySha256Hex(cert2) ?? string.Empty;
            publicKey = string.IsNullOrEmpty(publicKey) ? string.Empty : NormalizeHex(publicKey);
            return (thumbprint, subject, publicKey);
        }
        catch(Exception ex) {
            logger?.Error(ex, $"Failed to extract certificate info from file {maskedFilePath}. The file may not be signed or the signature may be invalid.");
            // Empty strings never match the trusted set, so an unreadable certificate always fails
            // verification.
            return (string.Empty, string.Empty, string.Empty);
        }
    }
}
