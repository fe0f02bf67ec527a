namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>Telemetry that sends nothing, so code need not care whether it is there.</summary>
public sealed class NoTelemetry : ICreateTelemetry
{
  public static readonly NoTelemetry Instance = new();

  public void Track(TelemetryEvent telemetryEvent) { }

  public void Error(Exception exception, string area, string? stage = null, bool handled = false) { }

  /// <summary>
  /// Always false, so the pane sees every event refused, just as CreateTelemetry refuses an unknown
  /// name.
  /// </summary>
  public bool TrackFromPane(TelemetryEvent telemetryEvent) => false;

  public void TrackPaneError(string stage, string type, IReadOnlyList<string> components) { }

  public IReadOnlyList<SentTelemetry> Recent => [];

  public event Action? Sent { add { } remove { } }
}
