namespace Lornetec.AppInsights;

/// <summary>
/// One timed operation to be tracked as a request.
/// </summary>
public sealed class LoggingDto
{
    public required string Name { get; init; }
    public bool Success { get; init; }
    public TimeSpan Duration { get; init; }
    public Dictionary<string, string> Properties { get; } = new();
}
