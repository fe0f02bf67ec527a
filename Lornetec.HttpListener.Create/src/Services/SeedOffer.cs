using System.Diagnostics.CodeAnalysis;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// An offered seed as shown on a feed card. `State` is the card state and is one of the constants
/// below. `Basis` is the digest of the content this user last took or declined. `Version` is the
/// seed's version. `TakenVersion` is the version now in drafting, or null when there is none.
/// `Notes` are the seed's pane notes.
/// </summary>
[BridgeContract(typeof(ISeedOffer))]
public sealed record SeedOffer
{
    /// <summary>
    /// State holds exactly one of these strings, and the spelling is the value itself, so editing a
    /// constant's text changes the state it stands for rather than just renaming it.
    /// </summary>
    public const string New = "new";
    public const string Drafted = "drafted";
    public const string DraftInWay = "draftInWay";
    public const string Taken = "taken";
    public const string UpToDate = "upToDate";
    public const string Update = "update";
    public const string Changed = "changed";

    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Kind { get; init; }

    public required string Summary { get; init; }

    /// <summary>
    /// The seed's current version. It is kept apart from TakenVersion, which records the version
    /// already in drafting.
    /// </summary>
    public required int Version { get; init; }

    /// The digest of the content the user last took or declined for this seed; null if none.
    public string? Basis { get; init; }

    /// Pane notes for the seed.
    public string? Notes { get; init; }

    public required SeedSignOff SignOff { get; init; }

    /// Feed-card state; one of the constants above.
    public required string State { get; init; }

    /// The version that put this seed's clauses in drafting; null when not drafting.
    public int? TakenVersion { get; init; }
}
