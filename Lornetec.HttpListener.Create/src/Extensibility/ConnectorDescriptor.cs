using System.Collections.Generic;
namespace Lornetec.HttpListener.Create.Extensibility;
/// <summary>
/// A connector's descriptor: identity, provenance, settings, keys and capabilities.
/// </summary>
public sealed record ConnectorDescriptor
{
    public required string System { get; init; }
    public required string Capability { get; init; }
    public required string Integration { get; init; }
    public required string Label { get; init; }
    public string Description { get; init; } = string.Empty;
    public required string Provenance { get; init; }
    public bool NeedsMicrosoft365 { get; init; }
    public IReadOnlyList<ConnectorSetting> Settings { get; init; } = [];
    public string KeyField { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty map rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> DefaultMap { get; init; } = new Dictionary<string, string>();
    public bool SupportsCustomFields { get; init; }
    public bool SupportsDiscovery { get; init; }
    /// <summary>
    /// Unlike the other lists here, this one has no default, so it stays null unless set. Null and
    /// an empty list are separate states.
    /// </summary>
    public IReadOnlyList<string>? WritableProfileFields { get; init; }
}
/// <summary>
/// A setting the connector asks for when it is configured.
/// </summary>
public sealed record ConnectorSetting(string Name, string Label, string Kind, bool Required);
