/*
 * Turns the raw command line into one intent, checked in a fixed order. No args means Launch;
 * after that come --help, --version, license activation and a launch-URI message, with Launch as
 * the fallback. HelpText gives the matching usage text.
 */
using System;
using Lornetec.Utilities.NetStandard.Extensions;

namespace Lornetec.AppHost.Cli
{
    public static class AppHostCli
    {
        public static AppHostCliResult Parse(string[] args, string launchUri)
        {
            // Every result keeps the arguments joined by single spaces in RawArgs.
            string raw = String.Join(" ", args);

            if (args.Length == 0)
            {
                return new AppHostCliResult { Intent = CliIntent.Launch, RawArgs = raw };
            }

            // --help and --version win wherever they appear, so ["--activate-license", "--help"]
            // yields Help.
            if (args.Contains("--help"))
            {
                return new AppHostCliResult { Intent = CliIntent.Help, RawArgs = raw };
            }

            if (args.Contains("--version"))
            {
                return new AppHostCliResult { Intent = CliIntent.Version, RawArgs = raw };
            }

            // Activation is recognised only as the first argument and needs exactly one key after
            // it. ["--activate-license"] alone, or a key starting with "--", gives Unknown.
            if (args[0] == "--activate-license")
            {
                if (args.Length != 2)
                {
                    return new AppHostCliResult { Intent = CliIntent.Unknown, RawArgs = raw };
                }

                string key = args[1];
                if (String.IsNullOrWhiteSpace(key) || key.StartsWith("--", StringComparison.Ordinal))
                {
                    return new AppHostCliResult { Intent = CliIntent.Unknown, RawArgs = raw };
                }

                return new AppHostCliResult
                {
                    Intent = CliIntent.ActivateLicense,
                    LicenseKey = key,
                    RawArgs = raw
                };
            }

            if (!String.IsNullOrEmpty(launchUri))
            {
                string scheme = launchUri.Split(':')[0];
                if (args[0].StartsWith(scheme + "://", StringComparison.OrdinalIgnoreCase))
                {
                    return new AppHostCliResult
                    {
                        Intent = CliIntent.IpcMessage,
                        IpcMessage = args[0],
                        RawArgs = raw
                    };
                }
            }

            return new AppHostCliResult { Intent = CliIntent.Launch, RawArgs = raw };
        }

        public static string HelpText(string productName) =>
            $"{productName}\n"
            + "\n"
            + "Usage:\n"
            + "  --help                      Show this help.\n"
            + "  --version                   Print version.\n"
            + "  --activate-license <key>    Activate a product license.\n";
    }
}
