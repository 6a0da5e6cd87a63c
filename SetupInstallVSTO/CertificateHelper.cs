/*
 * Installs three embedded certificates, a root, an intermediate and the product's signing
 * certificate, each twice: once through X509Store at the location derived from the installer
 * location, and once through certutil into the current user's store. When validation is requested,
 * it then loads the signing certificate from TrustedPublisher, builds its chain and requires every
 * listed thumbprint to appear there. A first pass checks revocation and calls Verify on each
 * certificate; a second pass drops both checks. With validation on, add failures are rethrown and
 * end in a user-facing message and false; with validation off, InstallCertificate always returns
 * true.
 */
using NLog;
using SetupInstallVSTO.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace SetupInstallVSTO
{
    public class CertificateHelper
    {
        private static readonly Logger s_logger = LogManager.GetLogger("InstallerDefaultLogger");
        /// <summary>
        /// Receives the message shown to the user when installation fails, separately from the
        /// diagnostic log above.
        /// </summary>
        private static readonly Logger s_display_logger = LogManager.GetLogger("UserDisplayLogger");

        /// <summary>
        /// The first thumbprint is never installed here, yet validation only passes if a
        /// certificate with it appears in the built chain.
        /// </summary>
        private const string SectigoAAAThumbprint = "D1EB23A46D17D68FD92564C2F1F1601764D8E349";
        private const string SectigoRootR46Thumbprint = "329B78A5C9EBC2043242DE90CE1B7C6B1BA6C692";
        private const string SectigoCAR36Thumbprint = "0BC5E76773D2E44FC9903D4DFEFE451553BBEC4A";
        /// <summary>
        /// Lowercase, unlike the others; GetCertFromChainElementCollection compares in upper case
        /// so it still matches.
        /// </summary>
        private const string DrasaTorThumbprint2027 = "646b32976ba771d216602832adfef5a900f0efb9";

        /// <summary>
        /// Store names as certutil takes them on its command line; X509Store uses the StoreName
        /// enum instead.
        /// </summary>
        private const string StoreNameRoot = "Root";
        private const string StoreNameCA = "CA";
        private const string StoreNameTrustedPublisher = "TrustedPublisher";

        public static bool InstallCertificate(bool executesValidation)
        {
            try
            {
                // Root and intermediate both go to Root through X509Store but to CA through
                // certutil. The order, root first, puts the issuers in place before the signing
                // certificate.
                AddCertificateToStore(SectigoRootR46Thumbprint, Resources.SectigoPublicCodeSigningRootR46, StoreName.Root, executesValidation);
                AddCertificateByCertUtil(Resources.SectigoPublicCodeSigningRootR46, StoreNameCA);

                AddCertificateToStore(SectigoCAR36Thumbprint, Resources.SectigoPublicCodeSigningCAR36, StoreName.Root, executesValidation);
                AddCertificateByCertUtil(Resources.SectigoPublicCodeSigningCAR36, StoreNameCA);

                // The signing certificate must land in TrustedPublisher, because
                // VerifyCertificates looks it up only there.
                AddCertificateToStore(DrasaTorThumbprint2027, Resources.DrasaTorClientCertificate2027, StoreName.TrustedPublisher, executesValidation);
                AddCertificateByCertUtil(Resources.DrasaTorClientCertificate2027, StoreNameTrustedPublisher);

                var result = true;

                if (executesValidation)
                {
                    // The second pass runs only if the first fails. It builds the chain with
                    // revocation checking off and skips Verify, so it needs only all four
                    // thumbprints in the chain. For example, if a revocation list can't be
                    // fetched, the first pass fails and the second can still succeed.
                    result = VerifyCertificates(DrasaTorThumbprint2027,
                        new List<string>(new string[] { SectigoAAAThumbprint, SectigoRootR46Thumbprint, SectigoCAR36Thumbprint, DrasaTorThumbprint2027 }), false)
                        || VerifyCertificates(DrasaTorThumbprint2027,
                        new List<string>(new[] { SectigoAAAThumbprint, SectigoRootR46Thumbprint, SectigoCAR36Thumbprint, DrasaTorThumbprint2027 }), true);
                }
                else
                {
                    s_logger.Info("Certificate Verification is skipped.");
                }

                return result;
            }
            catch (Exception e)
            {
                // Exceptions reach here from rethrown store adds or from the lookup and chain
                // build. With validation on, this is fatal and the user gets manual-install
                // instructions; with it off, only a warning is logged and true is returned.
                if (executesValidation)
                {
                    s_logger.Error(e, "Failed to install certificate");
                    var msg = "Failed to install DrasaTor code signing certifiate file.\r\n" +
                              "Please contact to IT team and ask them to download certifiate files from Sectigo Inc's web page and install them manually.\r\n" +
                              "* Sectigo webpage: https://support.sectigo.com/articles/Knowledge/Sectigo-Intermediate-Certificates\r\n" +
                              "* certificate files\r\n" +
                              "    * Sectigo Public Code Signing CA R36 (Standard)\r\n" +
                              "    * SectigoPublicCodeSigningRootR46_USERTrust Root (Standard)\r\n" +
                              "    * AAA Certificate Services;";
                    s_display_logger.Error(msg);
                }
                else
                {
                    s_logger.Warn(e, "Failed to install certificate");
                }
                return !executesValidation;
            }
        }

        /// <summary>
        /// Returns early if the thumbprint is already in the store. Otherwise it loads the
        /// certificate from the embedded bytes and adds it. Errors are logged and rethrown only
        /// when throwError is set, which lets InstallCertificate decide whether a failed add is
        /// fatal.
        /// </summary>
        private static void AddCertificateToStore(string certThumbprint, byte[] certfileBinaries, StoreName storeName, bool throwError)
        {
            try
            {
                var store = new X509Store(storeName, SetupInstallCommon.Util.GetStoreLocation(Utility.GetInstallerLocation()));
                store.Open(OpenFlags.ReadWrite);

                // validOnly is true here, so a certificate that is present but doesn't currently
                // validate isn't seen, and it is added again.
                var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, true);
                if (certificates.Count != 0)
                {
                    // Already installed
                    return;
                }

                using (var bdCert = new X509Certificate2(certfileBinaries)) {
                    store.Add(bdCert);
                    s_logger.Info(string.Format("Success to add Certificate to store. thumbprint:{0} StoreName:{1}", certThumbprint, storeName));
                }
            }
            catch (Exception e)
            {
                s_logger.Warn(e, string.Format("Failed to add Certificate to store. thumbprint:{0} StoreName:{1}", certThumbprint, storeName));
                if (throwError)
                {
                    throw e;
                }
            }
        }

        public static void AddCertificateByCertUtil(byte[] certiBinary, string StoreName)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, certiBinary);

                using (var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "certutil",
                    UseShellExecute = false,
                    Arguments = "-user -addstore " + StoreName + " \"" + path + "\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }))
                {
                    // Standard output is read to the end before WaitForExit, since waiting first
                    // could leave certutil blocked writing to a full pipe.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();

                    process.WaitForExit();

                    // 出力内容をログに記録
                    if (process.ExitCode != 0)
                    {
                        s_logger.Error($"certutil exited with error. Code: {process.ExitCode}, Output: {output}");
                    }
                    // Stderr text is logged even when the exit code is zero.
                    if (!string.IsNullOrEmpty(error))
                    {
                        s_logger.Error($"certutil outputs an error: {error}");
                    }
                }
            }
            catch (Exception e)
            {
                // Failures such as certutil not starting are only logged, and installation
                // continues.
                s_logger.Error(e);
            }
            finally
            {
                // 一時ファイルを削除
                try
                {
                    // The temp file is deleted even if the process never started. GetTempFileName
                    // already created it, so it exists unless deletion happened elsewhere.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Returns true only if the certificate is in TrustedPublisher, its chain builds, and every
        /// listed thumbprint passes VerifyCertificate. The &amp;= evaluates and logs every
        /// thumbprint even after one fails; an empty list yields true.
        /// </summary>
        private static bool VerifyCertificates(string thumbprint, List<string> certificateThumbprintLists, bool isOfflineValidation)
        {
            // The lookup finds the certificate valid or not; the chain build below decides
            // validity, online or offline.
            var drasaTorCert = GetCertificate(thumbprint, StoreName.TrustedPublisher);
            if (drasaTorCert == null)
            {
                s_logger.Error("Drasator certificate isn't found on this PC. Thumbprint:" + thumbprint);
                return false;
            }

            // Without the offline flag the chain keeps its default policy, which includes online
            // revocation checking.
            var chain = new X509Chain();

            if (isOfflineValidation)
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            }

            // Build returns false when the chain can't be completed to a trusted root or a policy
            // check fails, such as revocation under the default mode.
            if (!chain.Build(drasaTorCert))
            {
                s_logger.Error("Couldn't build cert chain. Thumbprint:" + thumbprint);
                return false;
            }

            var chainCol = chain.ChainElements;
            var result = true;

            foreach (var certificateThumbprint in certificateThumbprintLists)
            {
                result &= VerifyCertificate(chainCol, certificateThumbprint, isOfflineValidation);
            }

            if (result == false)
            {
                s_logger.Error("Failed to verify certificate. Thumbprint:" + thumbprint);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans the chain elements linearly and returns the first certificate whose thumbprint
        /// matches. A null or empty collection gives null, and so does a null target, because
        /// string.Equals(null) is false.
        /// </summary>
        private static X509Certificate2 GetCertFromChainElementCollection(X509ChainElementCollection col, string targetThumbprint)
        {
            if (col == null || col.Count == 0)
            {
                return null;
            }

            var items = col.GetEnumerator();
            while (items.MoveNext())
            {
                var item = items.Current;
                var cert = item?.Certificate;
                var thumbprint = cert?.Thumbprint;
                // Comparison ignores case because DrasaTorThumbprint2027 is lowercase while X509
                // Thumbprint is uppercase.
                if (thumbprint?.ToUpper().Equals(targetThumbprint?.ToUpper()) == true)
                {
                    return cert;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false if the thumbprint is not in the chain. In offline mode, presence alone is
        /// enough. Otherwise X509Certificate2.Verify runs its own chain validation with the default
        /// policy. Any exception counts as a failed check.
        /// </summary>
        private static bool VerifyCertificate(X509ChainElementCollection chainCol, string thumbprint, bool isOfflineValidation)
        {
            try
            {
                var certificate = GetCertFromChainElementCollection(chainCol, thumbprint);
                if (certificate == null)
                {
                    s_logger.Warn("Certificate isn't found on this PC. Thumbprint:" + thumbprint);
                    return false;
                }

                if (isOfflineValidation)
                {
                    // Offline validation requires accessing http://crl.sectigo.com/SectigoPublicCodeSigningRootR46.crl but can't access it in local network, therefore just skip this process.
                    return true;
                }

                if (certificate.Verify())
                {
                    s_logger.Info("Certificate is verified successfully. Thumbprint:" + thumbprint);
                    return true;
                }

                s_logger.Warn("Failed to verify the certificate. Thumbprint:" + thumbprint);
                return false;
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Error happened during certificate verification. Thumbprint:" + thumbprint);
                return false;
            }
        }

        /// <summary>
        /// Uses the same store location rule as AddCertificateToStore, so it reads the store that
        /// method wrote to, and returns the first match.
        /// </summary>
        private static X509Certificate2 GetCertificate(string thumbPrint, StoreName storeName)
        {
            using (var store = new X509Store(storeName, SetupInstallCommon.Util.GetStoreLocation(Utility.GetInstallerLocation())))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false: a certificate that does not validate yet, e.g. without
                // network access, still counts as present.
                var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false);
                if (certificates == null || certificates.Count == 0)
                {
                    return null;
                }

                return certificates[0];
            }
        }
    }
}
