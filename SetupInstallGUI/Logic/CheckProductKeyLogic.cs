/*
 * Checks a product key and email address through the registration manager, returns the resulting
 * error code, and maps error codes to localized messages. Execute wraps ExecuteOnce: an exception
 * from the first attempt is logged and followed by a two-second wait and exactly one retry, while
 * a cancellation requested through the caller's token is rethrown at once. Error codes other than
 * Success come back as return values and are never retried; only exceptions lead to the retry.
 */
using NLog;
using SetupInstallCommon;
using SetupInstallGUI.Properties;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SetupInstallGUI.Logic
{
    public class CheckProductKeyLogic
    {
        /// <summary>
        /// A cancellation of cancellationToken propagates as an exception at every stage, including
        /// during the two-second wait, which sits outside the inner try and so is never reported to
        /// the user as a network problem.
        /// </summary>
        public static async Task<ProductKeyErrorCode> Execute(string productKey, string emailAddress, CancellationToken cancellationToken)
        {
            var logger = LogManager.GetLogger("InstallerDefaultLogger");
            logger.Info("Check product key");

            try
            {
                return await ExecuteOnce(productKey, emailAddress, cancellationToken);
            }
            catch (OperationCanceledException e) when(cancellationToken.IsCancellationRequested)
            {
                logger.Info(e, "Product key check is canceled by external.");
                throw;
            }
            catch (Exception e)
            {
                // e.g Task was canceled
                logger.Warn(e);
                await Task.Delay(2000,cancellationToken);

                try
                {
                    logger.Info("Retry check product key");
                    return await ExecuteOnce(productKey, emailAddress, cancellationToken);
                }
                catch (OperationCanceledException e2) when (cancellationToken.IsCancellationRequested)
                {
                    logger.Info(e2, "Product key check is canceled by external.");
                    throw;
                }
                catch (Exception)
                {
                    var userDisplayLogger = LogManager.GetLogger("UserDisplayLogger");
                    userDisplayLogger.Error("Product key verification has failed due to network issues. Please contact your IT team. Have you confirmed if you have proper access to auth.drasator.com?");
                    throw;
                }
            }
        }

        /// <summary>
        /// Any code not listed here, including Success, yields the unknown-error text.
        /// </summary>
        public static string GetErrorMessage(ProductKeyErrorCode errorCode)
        {
            switch (errorCode)
            {
                case ProductKeyErrorCode.InvalidProductKey:
                    return ZalriTro.Localization.ProductKeyError_InvalidFormat;
                case ProductKeyErrorCode.ProductKeyHasExpired:
                    return ZalriTro.Localization.ProductKeyError_Expired;
                case ProductKeyErrorCode.ProductKeyIsNotRegistered:
                    return ZalriTro.Localization.ProductKeyError_NotRegistered;
                case ProductKeyErrorCode.NetworkError:
                    return ZalriTro.Localization.ProductKeyError_NetworkError;
                case ProductKeyErrorCode.CancelByExternal:
                    return ZalriTro.Localization.ProductKeyError_CancelByExternal;
                default:
                    return ZalriTro.Localization.ProductKeyError_UnknownError;
            }
        }

        /// <summary>
        /// Performs a single check with Resources.Channel; the email address is written only at
        /// Trace level, so the warning entry on failure carries no address.
        /// </summary>
        private static async Task<ProductKeyErrorCode> ExecuteOnce(string productKey, string emailAddress, CancellationToken cancellationToken)
        {
            var logger = LogManager.GetLogger("InstallerDefaultLogger");
            var error = await RegistrationManager.Instance.CheckProductKey(productKey, emailAddress, Resources.Channel, false, cancellationToken);
            if (error == ProductKeyErrorCode.Success)
            {
                logger.Info("Product key check has finished successfully.");
                // ok
            }
            else
            {
                logger.Warn($"Product key check has failed.");
                logger.Trace("Product key check has failed. email address:" + emailAddress);
            }

            return error;
        }
    }
}
