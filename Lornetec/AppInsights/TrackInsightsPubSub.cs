namespace Lornetec.AppInsights;

/// <summary>
/// Where code hands tracked operations over; AppInsightsModule subscribes the sender.
/// </summary>
public sealed class TrackInsightsPubSub
{
    public static TrackInsightsPubSub Instance { get; } = new();

    public event Action<LoggingDto>? CustomRequestTracked;

    public void TrackCustomRequest(LoggingDto dto) => CustomRequestTracked?.Invoke(dto);
}
