namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>
/// A property an event reports. Choices stays null unless the caller supplies it.
/// </summary>
public sealed record TelemetryProperty(
    string Name,
    TelemetryKind Kind,
    IReadOnlyList<string>? Choices = null);

/// <summary>One event and the properties it carries.</summary>
/// <param name="Name">The analytics event name.</param>
/// <param name="Stream">Which stream gates it.</param>
/// <param name="FromPane">Whether it originates in the viewer pane.</param>
/// <param name="Properties">The event's properties in the order they are reported.</param>
public sealed record TelemetryEventSpec(
    string Name,
    TelemetrySwitch Stream,
    bool FromPane,
    IReadOnlyList<TelemetryProperty> Properties);
