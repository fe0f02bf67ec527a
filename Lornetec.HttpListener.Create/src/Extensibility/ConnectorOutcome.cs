using System;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// One connector's answer for one document: the result it made, or the failure it stopped with.
/// </summary>
/// <param name="Connector">The connector that produced it.</param>
/// <param name="Result">What it produced; null when it failed.</param>
/// <param name="Failure">What it failed with; null when it did not.</param>
public sealed record ConnectorOutcome(ICreateConnector Connector, ConnectorResult? Result, Exception? Failure)
{
    /// <summary>Whether this connector stopped rather than producing.</summary>
    public bool Failed => Failure is not null;

    /// <summary>When it last ran; null when not set.</summary>
    public DateTimeOffset? LastSynced { get; init; }
}
