/*
 * Holds the settings a host is built from. ProductId and ProductName must be set at creation; the
 * other values have defaults, including a 14-day trial and every Use* switch turned on.
 */
using Lornetec.Ipc.NamedPipe;

namespace Lornetec.AppHost
{
    public sealed class AppHostOptions
    {
        public required string ProductId { get; init; }
        public required string ProductName { get; init; }

        /// <summary>
        /// Empty by default. When passed to AppHostCli.Parse, an empty value turns off launch-URI
        /// detection.
        /// </summary>
        public string LaunchUri { get; init; } = "";
        public string EuaUrl { get; init; } = "https://product.example/terms";
        public string ObtainUrl { get; init; } = "https://product.example";
        public int TrialLengthDays { get; init; } = 14;

        public bool UseSentry { get; init; } = true;
        public bool UseTelemetry { get; init; } = true;
        public bool UseVelopack { get; init; } = true;
        public bool UseIpc { get; init; } = true;
        public bool UseLicensing { get; init; } = true;

        public INamedPipeConfig? IpcConfig { get; init; }
    }
}
