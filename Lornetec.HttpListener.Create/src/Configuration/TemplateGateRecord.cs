using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// One audit's record: how many checks ran, how many failed, what stopped the run if anything
/// did, and the failures it keeps — each trimmed to its case and first line.
/// </summary>
public sealed class TemplateGateRecord
{
    /// <summary>
    /// The most failures a record names; Failed can be larger than Failures holds.
    /// </summary>
    public const int FailuresNamed = 10;

    /// <summary>
    /// Every check the run made, whether it passed or failed.
    /// </summary>
    public int Checks { get; init; }

    public int Failed { get; init; }

    /// <summary>What stopped the run before its cases, which no case is to blame for.</summary>
    public string? Reason { get; set; }

    /// <summary>Each failure's case name and first line — bounded, because a result's message can carry the whole of the stamped words as evidence and this record outlives the run that wrote it.</summary>
    public IReadOnlyList<string> Failures { get; init; } = [];
}
