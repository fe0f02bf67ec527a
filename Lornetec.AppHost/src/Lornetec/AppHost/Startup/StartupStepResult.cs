/*
 * One recorded startup step. ErrorType holds the exception's short type name, such as IOException,
 * and stays null on success.
 */
using log4net;
using Lornetec.AppInsights;
using Lornetec.ExceptionHandling;

namespace Lornetec.AppHost.Startup
{
    public sealed class StartupStepResult
    {
        public string Name { get; init; } = "";
        public double DurationMs { get; init; }
        public bool Success { get; init; }
        public string? ErrorType { get; init; }
    }
}
