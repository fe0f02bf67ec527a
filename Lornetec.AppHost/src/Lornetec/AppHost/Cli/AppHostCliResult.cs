/*
 * Carries the parsed intent. LicenseKey and IpcMessage are set only for their own intents and are
 * otherwise null.
 */
namespace Lornetec.AppHost.Cli
{
    public sealed class AppHostCliResult
    {
        public CliIntent Intent { get; init; }
        public string? LicenseKey { get; init; }
        public string? IpcMessage { get; init; }
        public string RawArgs { get; init; } = "";
    }
}
