using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Services;

// The laid regions, one per item, ordered, plus each anchor's landing spot.
public sealed class LaidRegions
{
    /// <summary>
    /// Every collection defaults to empty rather than null, so readers can enumerate without
    /// checks. Each region appears here once, in layout order.
    /// </summary>
    public IReadOnlyList<PlacedRegion> Regions { get; init; } = [];
    public IReadOnlyDictionary<string, AnchorPlacement> Anchors { get; init; } =
        new Dictionary<string, AnchorPlacement>();

    // The clauses available to place, with the version each belongs to.
    public IReadOnlyDictionary<string, int> Clauses { get; init; } = new Dictionary<string, int>();

    // Each advertised clause's available copy, in the exact version the
    // document holds (where present) or the standard the playbook names
    // otherwise.
    public IReadOnlyDictionary<string, Lornetec.HttpListener.Create.Configuration.Template> ClauseTemplates { get; init; } =
        new Dictionary<string, Lornetec.HttpListener.Create.Configuration.Template>();

    // The document's block boundaries, by their own ids (each with its
    // version; 0 when unversioned).
    public IReadOnlyDictionary<string, int> Blocks { get; init; } = new Dictionary<string, int>();

    // Instructions this progress owes the conversation's next run, one per
    // fix made alongside an answer; a later progress's notes replace them.
    public IReadOnlyList<string> Notes { get; init; } = [];

    // Each region's run identifier (its document-plan bookmark), for the
    // document version's build-time plan lines.
    public IReadOnlyDictionary<string, string> Runs { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// One instance is shared by every caller. Its properties are init-only, so they cannot be
    /// reassigned after creation.
    /// </summary>
    public static LaidRegions Empty { get; } = new();
}
