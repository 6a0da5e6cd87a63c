/*
 * Installs two code-signing certificate chains into the platform certificate stores and can check
 * that each leaf builds a chain through the expected certificates. InstallCertificateAsync adds
 * every certificate through both X509Store and the certutil tool, and an add counts if either
 * route works. Each chain is then verified online and, if that fails, without revocation checks.
 * The leaf is looked up in TrustedPublisher with retries, and chain members are matched by
 * thumbprint. The allowPassIfCertsAdded flag lets a successful add stand in for a failed
 * verification.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using NLog;
using System.Security.Cryptography.X509Certificates;
using SetupInstallCommon.Properties;

namespace SetupInstallCommon;

public static class CertificateHelper
{
    /// <summary>
    /// root
    /// </summary>
    private const string SectigoAAAThumbprint = "D1EB23A46D17D68FD92564C2F1F1601764D8E349";
    private const string SectigoRootR46Thumbprint = "329B78A5C9EBC2043242DE90CE1B7C6B1BA6C692";
    private const string SectigoCAR36Thumbprint = "0BC5E76773D2E44FC9903D4DFEFE451553BBEC4A";
    /// <summary>
    /// Thumbprints are matched case-insensitively by the store search and by
    /// GetCertFromChainElementCollection, so lower-case constants still match.
    /// </summary>
    private const string DrasaTorThumbprint2027 = "646b32976ba771d216602832adfef5a900f0efb9";
    private const string GlobalSignCodeSigningRootR45Thumbprint = "4efc31460c619ecae59c1bce2c008036d94c84b8";
    private const string GlobalSignR45CodeSigningCA2020Thumbprint = "c10bb76ad4ee815242406a1e3e1117ffec743d4f";
    private const string DrasaTorGlobalSignThumbprint2026 = "b9819751c595531e7e4d931f15e80dfbd18ffca0";
    private const string StoreNameRoot = "Root";
    /// <summary>
    /// Store names for certutil -addstore, paired with the StoreName values used for X509Store.
    /// </summary>
    private const string StoreNameCA = "CA";
    private const string StoreNameTrustedPublisher = "TrustedPublisher";
    /// <summary>
    /// Pause between leaf lookups in GetCertificateAsync.
    /// </summary>
    private const int RetryDelayMs = 1000;

    private static readonly Logger s_logger = LogManager.GetLogger("InstallerDefaultLogger");
    /// <summary>
    /// Receives the message meant for the person running the install; s_logger gets the diagnostic
    /// log.
    /// </summary>
    private static readonly Logger s_display_logger = LogManager.GetLogger("UserDisplayLogger");

    /// <summary>
    /// Returns true whenever validation is off. With validation on, both chains must pass, and any
    /// exception while adding a certificate ends in false.
    /// </summary>
    public static async Task<bool> InstallCertificateAsync(bool executesValidation, Util.InstallerLocation installerLocation, int maxVerifyAttempts, bool allowPassIfCertsAdded = true)
    {
        try
        {  
            // We need all three Sectigo certificates to verify the Drasator certificate
            var addSectigoRootR46Succeed = AddCertificate(SectigoRootR46Thumbprint, Resources.SectigoPublicCodeSigningRootR46, StoreName.CertificateAuthority, StoreNameCA, installerLocation, executesValidation);
            // executesValidation doubles as the throw flag here: with validation on, a store
            // failure throws to the catch and the remaining adds are not attempted.
            var addSectigoCAR36Succeed = AddCertificate(SectigoCAR36Thumbprint, Resources.SectigoPublicCodeSigningCAR36, StoreName.CertificateAuthority, StoreNameCA, installerLocation, executesValidation);
            var addDrasatorCertificateSucceed = AddCertificate(DrasaTorThumbprint2027, Resources.DrasaTorClientCertificate2027, StoreName.TrustedPublisher, StoreNameTrustedPublisher, installerLocation, executesValidation);
            // A chain counts as added only if each of its three certificates was added or already
            // present.
            var sectigoAddSucceeded = addSectigoRootR46Succeed && addSectigoCAR36Succeed && addDrasatorCertificateSucceed;

            // Add Drasator GlobalSign leaf certificate and GlobalSign chain certificates
            var addGlobalSignRootR45Succeed = AddCertificate(GlobalSignCodeSigningRootR45Thumbprint, Resources.GlobalSignCodeSigningRootR45, StoreName.CertificateAuthority, StoreNameCA, installerLocation, executesValidation);
            var addGlobalSignCASucceed = AddCertificate(GlobalSignR45CodeSigningCA2020Thumbprint, Resources.GlobalSignR45CodeSigningCA2020, StoreName.CertificateAuthority, StoreNameCA, installerLocation, executesValidation);
            var addGlobalSignDrasatorCertificateSucceed = AddCertificate(DrasaTorGlobalSignThumbprint2026, Resources.GlobalSignDrasaTorCert2026, StoreName.TrustedPublisher, StoreNameTrustedPublisher, installerLocation, executesValidation);
            var globalSignAddSucceeded = addGlobalSignRootR45Succeed && addGlobalSignCASucceed && addGlobalSignDrasatorCertificateSucceed;

            var verifySucceeded = true;

            if (executesValidation)
            {
                // The first list also requires a root thumbprint that no call here installs. That
                // chain verifies only if chain building finds the root by other means, unless the
                // add override applies.
                var sectigoResult = await VerifyChainAndApplyOverride(
                    "Sectigo",
                    DrasaTorThumbprint2027,
                    [SectigoAAAThumbprint, SectigoRootR46Thumbprint, SectigoCAR36Thumbprint, DrasaTorThumbprint2027],
                    installerLocation,
                    sectigoAddSucceeded,
                    maxVerifyAttempts,
                    allowPassIfCertsAdded);

                var globalSignResult = await VerifyChainAndApplyOverride(
                    "GlobalSign",
                    DrasaTorGlobalSignThumbprint2026,
                    [GlobalSignCodeSigningRootR45Thumbprint, GlobalSignR45CodeSigningCA2020Thumbprint, DrasaTorGlobalSignThumbprint2026],
                    installerLocation,
                    globalSignAddSucceeded,
                    maxVerifyAttempts,
                    allowPassIfCertsAdded);

                // Both chains must pass: for example, a first chain that passes and a second that
                // fails give false.
                verifySucceeded = sectigoResult && globalSignResult;
            }
            else
            {
                s_logger.Info($"Certificate Verification is skipped.");
            }

            return verifySucceeded;
        }
        catch (Exception exc)
        {
            if (executesValidation)
            {
                s_logger.Error(exc, "Failed to install certificate");
                var errMsg = "Failed to install DrasaTor code signing certifiate file.\r\n"
                             + "Please contact to IT team and ask them to download certifiate files from Sectigo Inc's web page and install them manually.\r\n"
                             + "* Sectigo webpage: https://support.sectigo.com/articles/Knowledge/Sectigo-Intermediate-Certificates\r\n"
                             + "* certificate files\r\n"
                             + "    * Sectigo Public Code Signing CA R36 (Standard)\r\n"
                             + "    * SectigoPublicCodeSigningRootR46_USERTrust Root (Standard)\r\n"
                             + "    * AAA Certificate Services;";
                s_display_logger.Error(errMsg);
            }
            else
            {
                s_logger.Warn(exc, "Failed to install certificate");
            }
            // False under validation and true otherwise, which matches the normal path when
            // validation is skipped.
            return !executesValidation;
        }
    }

    /// <summary>
    /// Both routes run, since each call completes before the ||, unless AddCertificateToStore
    /// throws; the certificate counts as added if either succeeds.
    /// </summary>
    private static bool AddCertificate(string certThumbprint, byte[] certfileBinaries, StoreName storeName, string certUtilStoreName, Util.InstallerLocation installerLocation, bool executesValidation)
    {
        var addCertSucceeded = AddCertificateToStore(certThumbprint, certfileBinaries, storeName, installerLocation, executesValidation);
        var addCertUtilSucceeded = AddCertificateByCertUtil(certfileBinaries, certUtilStoreName, installerLocation);
        return addCertSucceeded || addCertUtilSucceeded;
    }

    // Verify a leaf certificate chain and, by default, allow verification to pass if we
    // succeeded in adding the certificates.
    private static async Task<bool> VerifyChainAndApplyOverride(
        string chainName,
        string leafThumbprint,
        List<string> chainThumbprints,
        Util.InstallerLocation installerLocation,
        bool addSucceeded,
        int maxVerifyAttempts,
        bool allowPassIfCertsAdded)
    {
        // || short-circuits, so the offline check runs only after the online one fails. Each check
        // may wait (maxVerifyAttempts − 1) seconds for the leaf; with 3 attempts that is 2 s per
        // check.
        var verifySucceeded =
            await VerifyCertificatesAsync(leafThumbprint, chainThumbprints, installerLocation, isOfflineValidation: false, addSucceeded, maxVerifyAttempts) ||
            await VerifyCertificatesAsync(leafThumbprint, chainThumbprints, installerLocation, isOfflineValidation: true, addSucceeded, maxVerifyAttempts);

        s_logger.Info($"{chainName} add certs result: {addSucceeded}. {chainName} verification result: {verifySucceeded}");

        if (allowPassIfCertsAdded)
        {
            // With verification false and the add true, the result is true when the override is
            // allowed and false when it is not.
            verifySucceeded |= addSucceeded;
        }

        return verifySucceeded;
    }

    /// <summary>
    /// Adds a certificate to a certificate store.
    /// </summary>
    private static bool AddCertificateToStore(string certThumbprint, byte[] certfileBinaries, StoreName storeName, Util.InstallerLocation installerLocation, bool throwError)
    {
        try
        {
            // The location comes from Util.GetStoreLocation(installerLocation), the same lookup
            // that decides certutil's -user flag.
            using var store = new X509Store(storeName, Util.GetStoreLocation(installerLocation));
            store.Open(OpenFlags.ReadWrite);

            // Check if the certificate already exists in the store
            var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, true);
            // With validOnly true, a matching but invalid certificate does not count as present,
            // and the add below runs.
            if (certificates.Count > 0)
            {
                // Certificate already exists, no need to add it again
                return true;
            }

            using X509Certificate2 cert = new X509Certificate2(certfileBinaries);
            store.Add(cert);
            s_logger.Info($"Success to add Certificate to store. thumbprint:{certThumbprint} StoreName:{storeName}");
            return true;
        }
        catch (Exception ex)
        {
            s_logger.Warn(ex, $"Failed to add Certificate to store. thumbprint:{certThumbprint} StoreName:{storeName}");

            // Rethrows with the original stack so InstallCertificateAsync stops; otherwise the
            // caller relies on the certutil result.
            if (throwError)
            {
                throw;
            }

            return false;
        }
    }

    public static bool AddCertificateByCertUtil(byte[] certBinary, string storeName, Util.InstallerLocation installerLocation)
    {
        // GetTempFileName creates an empty file; it is overwritten with the certificate bytes and
        // deleted in the finally block.
        string tempCertFile = Path.GetTempFileName();

        try
        {
            File.WriteAllBytes(tempCertFile, certBinary);

            string userOption = Util.GetStoreLocation(installerLocation) == StoreLocation.CurrentUser ? "-user " : "";

            // A CurrentUser location with store CA gives the arguments -user -addstore CA "<temp
            // file>"; other locations omit -user.
            var certUtilArgs = $"{userOption}-addstore {storeName} \"{tempCertFile}\"";
            s_logger.Info("Calling certutil with arguments: " + certUtilArgs);

            var startInfo = new ProcessStartInfo()
            {
                FileName = "certutil",
                UseShellExecute = false,
                Arguments = certUtilArgs,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };

            using var process = Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            // Waiting after both outputs are read makes the exit code available once the process
            // has finished.
            process.WaitForExit();

            bool succeeded = true;
            if (process.ExitCode != 0)
            {
                s_logger.Error($"certutil exited with error. Code: {process.ExitCode}, Output: {output}");
                succeeded = false;
            }

            // Success needs exit code 0 and empty standard error; either failure is logged and
            // yields false.
            if (!string.IsNullOrEmpty(error))
            {
                s_logger.Error("certutil outputs an error: " + error);
                succeeded = false;
            }

            return succeeded;
        }
        catch (Exception exc)
        {
            s_logger.Error(exc);
            return false;
        }
        finally
        {
            // Deletion errors are logged and swallowed so they cannot replace the result returned
            // above.
            try
            {
                if (File.Exists(tempCertFile)) 
                    File.Delete(tempCertFile);
            }
            catch (Exception exc)
            {
                s_logger.Error(exc);
            }
        }
    }

    /// <summary>
    /// Finds the leaf in TrustedPublisher and builds its chain. Every listed thumbprint must then
    /// be an element of that chain and, when online, must pass Verify. Offline mode turns off
    /// revocation checking for the build.
    /// </summary>
    private static async Task<bool> VerifyCertificatesAsync(string thumbprint, List<string> certificateThumbprintLists, Util.InstallerLocation installerLocation, bool isOfflineValidation, bool addSucceeded, int maxAttempts)
    {
        using var cert = await GetCertificateAsync(thumbprint, StoreName.TrustedPublisher, installerLocation, maxAttempts);
        if (cert == null)
        {
            LogVerificationFailure(addSucceeded, $"Drasator certificate isn't found on this PC. Thumbprint:{thumbprint}");
            return false;
        }

        using var chain = new X509Chain();

        if (isOfflineValidation)
        {
            // Online checks keep the default revocation mode, which may need network access.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        }

        // A failed build fails the check, even offline, before any thumbprint is examined.
        if(!chain.Build(cert))
        {
            LogVerificationFailure(addSucceeded, $"Couldn't build cert chain. Thumbprint:{thumbprint}");
            return false;
        }

        X509ChainElementCollection chainCollection = chain.ChainElements;

        bool verifySucceeded = true;
        foreach (string certificateThumbprint in certificateThumbprintLists)
        {
            // &= does not short-circuit, so every listed certificate is checked and logged even
            // after one fails.
            verifySucceeded &= VerifyCertificate(chainCollection, certificateThumbprint, isOfflineValidation, addSucceeded);
        }

        if (!verifySucceeded)
        {
            LogVerificationFailure(addSucceeded, $"Failed to verify certificate. Thumbprint:{thumbprint}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Failures are warnings when the certificates were added, since allowPassIfCertsAdded may
    /// still pass the chain, and errors otherwise.
    /// </summary>
    private static void LogVerificationFailure(bool addSucceeded, string message, Exception exception = null)
    {
        if (addSucceeded)
        {
            s_logger.Warn(exception, message);
        }
        else
        {
            s_logger.Error(exception, message);
        }
    }

    private static X509Certificate2 GetCertFromChainElementCollection(X509ChainElementCollection col, string targetThumbprint)
    {
        // A null or empty collection returns null; both sides are uppercased, so thumbprint case
        // does not matter.
        if (col == null || col.Count == 0)
            return null;

        foreach (X509ChainElement element in col)
        {
            X509Certificate2 cert = element?.Certificate;
            if (cert?.Thumbprint?.ToUpper().Equals(targetThumbprint?.ToUpper()) ?? false)
                return cert;
        }

        return null;
    }

    private static bool VerifyCertificate(X509ChainElementCollection chainCol, string thumbprint, bool isOfflineValidation, bool addSucceeded)
    {
        try
        {
            var foundCert = GetCertFromChainElementCollection(chainCol, thumbprint);

            if (foundCert == null)
            {
                s_logger.Warn($"Certificate isn't found on this PC. Thumbprint:{thumbprint}");
                return false;
            }

            // Offline, presence in the chain is enough; Verify is skipped because it runs its own
            // revocation check.
            if (isOfflineValidation)
                return true;

            // Fail case
            //  Cert is revoked
            //  No cert in the chain
            if (foundCert.Verify())
            {
                s_logger.Info($"Certificate is verified successfully. Thumbprint:{thumbprint}");
                return true;
            }

            s_logger.Warn($"Failed to verify the certificate. Thumbprint:{thumbprint}");
            return false;
        }
        catch (Exception ex)
        {
            // Exceptions from the lookup or from Verify become a failed check instead of
            // propagating.
            LogVerificationFailure(addSucceeded, $"Error happened during certificate verification. Thumbprint:{thumbprint}", ex);
            return false;
        }
    }

    private static async Task<X509Certificate2> GetCertificateAsync(string thumbPrint, StoreName storeName, Util.InstallerLocation installerLocation, int maxAttempts)
    {
        int attempt = 1;

        // Attempts run from 1 to maxAttempts, with a delay only between them; a maxAttempts of 0
        // or less skips the loop and returns null. Three attempts wait at most twice, 2000 ms in
        // all.
        while (attempt <= maxAttempts)
        {
            using var store = new X509Store(storeName, Util.GetStoreLocation(installerLocation));
            store.Open(OpenFlags.ReadOnly);

            // Retrieve certificates from the store that match the thumbprint, valid or not; the
            // caller's chain build decides validity, online or offline.
            var collection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false);
            if (collection != null && collection.Count > 0)
            {
                // Success
                return collection[0];
            }

            if (attempt < maxAttempts)
            {
                s_logger.Warn($"Certificate not found yet (attempt {attempt}/{maxAttempts}). Thumbprint:{thumbPrint} StoreName:{storeName}. Retrying in {RetryDelayMs}ms.");
                await Task.Delay(RetryDelayMs);
            }

            attempt++;
        }

        return null;
    }
}
