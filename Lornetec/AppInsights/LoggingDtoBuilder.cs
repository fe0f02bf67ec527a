/*
 * Turns one startup step's outcome into a LoggingDto named "Startup." plus the step name, with its
 * duration converted from milliseconds.
 */
namespace Lornetec.AppInsights;

public static class LoggingDtoBuilder
{
    public static LoggingDto BuildForStartupStep(string name, bool success, double durationMs, string? errorType)
    {
        var dto = new LoggingDto
        {
            Name = "Startup." + name,
            Success = success,
            Duration = TimeSpan.FromMilliseconds(durationMs)
        };
        // A null errorType leaves Properties empty.
        if (errorType != null)
        {
            dto.Properties["errorType"] = errorType;
        }

        return dto;
    }
}
