using System;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What a migration knows about one of the documents it is taking over:
/// where it came from, the state it is in, and how far along it is.
/// </summary>
public sealed record MigrationRecord
{
    /// <summary>The four states a mapping moves through.</summary>
    public const string
        Draft = "draft", Skipped = "skipped", SignedOff = "signedOff", Published = "published";

    /// <summary>Where this document came from.</summary>
    public required MigrationRecordSource Source { get; init; }

    public string? Importer { get; init; }

    /// <summary>
    /// How the migration treats this source.
    /// </summary>
    public required string State { get; init; }

    /// <summary>Why the migration isn't publishing this document.</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// The things every document is verified against (see
    /// <see cref="CheckIds"/>).
    /// </summary>
    public IReadOnlyDictionary<string, bool> Checks { get; init; } = new Dictionary<string, bool>();

    public IReadOnlyList<string> Answered { get; init; } = Array.Empty<string>();

    /// <summary>When this record was made.</summary>
    public required MigrationStep Recorded { get; init; }

    public MigrationStep? Drafted { get; init; }

    public MigrationStep? Checked { get; init; }

    public string? AssignedTo { get; init; }

    public bool NeedsLornetec { get; init; }

    /// <summary>
    /// Empty rather than null by default, as are Checks and Answered.
    /// </summary>
    public IReadOnlyList<MigrationDecision> Decided { get; init; } = Array.Empty<MigrationDecision>();

    /// <summary>
    /// Checks is keyed by these ids; every entry of HowChecked is also one of them.
    /// </summary>
    public static readonly IReadOnlyList<string>
        CheckIds = [ "questions", "types", "bindings", "compared", "documentCompared",
                                                 "read", "setUp", "notes", "signedOff" ],
        HowChecked = ["compared", "documentCompared", "read"];
}
