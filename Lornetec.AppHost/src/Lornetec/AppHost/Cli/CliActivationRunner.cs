/*
 * Activates a license key from the command line and turns the outcome into a process exit code,
 * plus an error_code line on standard error. Run blocks on the async activator and, on success,
 * reads the product name from the offline validator for the log. Failures go through two parallel
 * switches, keeping the exit code and the printed code paired. Any exception ends as UNEXPECTED
 * with ExitOther.
 */
using System;
using log4net;
using Lornetec.Ioc;
using Lornetec.Licensing.Activation.Activator;
using Lornetec.Licensing.Activation.ProductKeys;
using Lornetec.Licensing.Validation;
using Lornetec.Utilities.NetFramework;

namespace Lornetec.AppHost.Cli
{
    public static class CliActivationRunner
    {
        /// <summary>
        /// Exit codes a script can test; each failure constant pairs with one error_code text in
        /// GetErrorCode.
        /// </summary>
        public const int ExitSuccess = 0;
        public const int ExitNotFound = 2;
        public const int ExitProductMismatch = 3;
        public const int ExitExpired = 4;
        public const int ExitTooMany = 5;
        public const int ExitCouldNotConnect = 6;
        public const int ExitOther = 7;

        public static int Run(IocContainer container, string licenseKey)
        {
            try
            {
                ILicenseActivator activator = container.Get<ILicenseActivator>();
                // GetAwaiter().GetResult() waits synchronously and rethrows the original exception
                // rather than an AggregateException, so the catch below logs its real message.
                ActivationResponse? response = activator
                    .Activate(licenseKey, ProductKeyOrigin.Cli)
                    .GetAwaiter()
                    .GetResult();

                if (response != null && response.IsSuccess)
                {
                    // This runs inside the try, so a throw from Validate is reported as UNEXPECTED
                    // with ExitOther even after the activator reported success.
                    IOfflineLicenseValidator validator = container.Get<IOfflineLicenseValidator>();
                    string productName = validator.Validate().Product;
                    Log.Info($"CLI activation succeeded for product '{productName}'.");
                    return ExitSuccess;
                }

                // A null response falls to the default arms: exit 7 and OTHER.
                int exitCode = GetExitCode(response);
                string errorCode = GetErrorCode(response);
                EmitError(errorCode, response?.FriendlyErrorMessage);
                Log.Error($"CLI activation failed: {response?.FriendlyErrorMessage} (exit {exitCode}).");
                return exitCode;
            }
            catch (Exception ex)
            {
                Log.Fatal("CLI activation crashed.", ex);
                EmitError("UNEXPECTED", $"Activation failed: {ex.Message}");
                return ExitOther;
            }
        }

        private static int GetExitCode(ActivationResponse? response) =>
            response?.ErrorType switch
            {
                ActivationErrorType.LicenseKeyRecordNotFound => ExitNotFound,
                ActivationErrorType.LicenseKeyUnauthorisedForProduct => ExitProductMismatch,
                ActivationErrorType.LicenseExpired => ExitExpired,
                ActivationErrorType.TooMuchConnectionAttempts => ExitTooMany,
                ActivationErrorType.CouldNotConnect => ExitCouldNotConnect,
                _ => ExitOther,
            };

        private static string GetErrorCode(ActivationResponse? response) =>
            response?.ErrorType switch
            {
                ActivationErrorType.LicenseKeyRecordNotFound => "NOT_FOUND",
                ActivationErrorType.LicenseKeyUnauthorisedForProduct => "PRODUCT_MISMATCH",
                ActivationErrorType.LicenseExpired => "EXPIRED",
                ActivationErrorType.TooMuchConnectionAttempts => "TOO_MANY",
                ActivationErrorType.CouldNotConnect => "COULD_NOT_CONNECT",
                _ => "OTHER",
            };

        /// <summary>
        /// Writes a line such as "error_code: EXPIRED" first, then the friendly message only when
        /// it has text, both to standard error.
        /// </summary>
        private static void EmitError(string errorCode, string? message)
        {
            using WinFormsConsoleWriter writer = new WinFormsConsoleWriter();
            writer.WriteLine($"error_code: {errorCode}", Console.Error);
            if (!String.IsNullOrEmpty(message))
            {
                writer.WriteLine(message, Console.Error);
            }
        }

        private static readonly ILog Log;

        static CliActivationRunner() =>
            Log = LogManager.GetLogger(typeof(CliActivationRunner));
    }
}
