using System.Diagnostics.CodeAnalysis;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Wire shape for a library template's metadata: id, name, versions, and
/// the latest version actually held. Plain value DTO.
/// </summary>
/// <remarks>
/// Bridged to the contract interface <see cref="ILibraryTemplate"/>.
/// </remarks>
[BridgeContract(typeof(ILibraryTemplate))]
public sealed record LibraryListingTemplate
{
    /// <summary>The template id.</summary>
    public required string Id { get; init; }

    /// <summary>The template name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// The latest version actually held, or null when none is held.
    /// </summary>
    public int? Current { get; init; }

    /// <summary>Every known version.</summary>
    public required IReadOnlyList<LibraryListingVersion> Versions { get; init; }

    /// <summary>
    /// True when this template is offered.
    /// </summary>
    public required bool Offered { get; init; }

    /// <summary>
    /// True when the entry is declared but not exposed.
    /// </summary>
    public required bool Draft { get; init; }

    /// <summary>
    /// What kind of template this is.
    /// </summary>
    public string Kind { get; init; } = "unknown";

    /// <summary>
    /// Who the template is for.
    /// </summary>
    public string Category { get; init; } = "neutral";

    /// <summary>
    /// Synonym names declared by the form, or null when it declares none.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Terms { get; init; }

    /// <summary>
    /// The form's questions.
    /// </summary>
    public IReadOnlyList<LibraryClauseQuestion> Questions { get; init; } = [];

    /// <summary>
    /// Grouping labels from the template form. Empty when none are declared.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>
    /// The id of the template that supersedes this one, or null.
    /// </summary>
    public string? SupersededBy { get; init; }

    /// <summary>
    /// The id of the base template this is a variant of, or null.
    /// </summary>
    public string? PositionOf { get; init; }

    /// <summary>
    /// Which view this template holds when it is a position variant, or null
    /// for a template that is not one.
    /// </summary>
    public string? Position { get; init; }

    /// <summary>
    /// True when this template is listed only alongside the clause it
    /// supports; null on ordinary library templates.
    /// </summary>
    public bool? CompanionOnly { get; init; }
}



/// <summary>One field of a template form, for the library listing.</summary>
[BridgeContract(typeof(IClauseQuestion))]
public sealed record LibraryClauseQuestion
{
    /// <summary>The question id.</summary>
    public required string Id { get; init; }

    /// <summary>The human-readable label.</summary>
    public required string Label { get; init; }

    /// <summary>The question type.</summary>
    public required string Type { get; init; }

    /// <summary>The declared options, for an enum question; empty otherwise.</summary>
    public IReadOnlyList<TemplateEnumOption> Options { get; init; } = [];
}



/// <summary>
/// One version entry in a library template's listing, bridged to the contract interface
/// ILibraryVersion. Published is null on versions that are held and carries details only for
/// versions that are known but not held. Because the template's Current names the latest held
/// version, Versions can list numbers above Current, and every entry is unheld when Current is
/// null. MustUpdate stays false unless it is set. Fields and Slots count what the version declares,
/// not values supplied for a fill.
/// </summary>
[BridgeContract(typeof(ILibraryVersion))]
public sealed record LibraryListingVersion
{
    /// <summary>The version number.</summary>
    public required int Version { get; init; }

    /// <summary>The version's name.</summary>
    public required string Name { get; init; }

    /// <summary>The declared field count.</summary>
    public required int Fields { get; init; }

    /// <summary>The declared slot count.</summary>
    public required int Slots { get; init; }

    /// <summary>
    /// True when an update is required for this version.
    /// </summary>
    public bool MustUpdate { get; init; }

    /// <summary>
    /// Published details for a version that is known but not held; null for
    /// held versions.
    /// </summary>
    public TemplatePublished? Published { get; init; }
}


/// <summary>
/// Wire shape for fill-resolution preparation. Plain value DTO.
/// </summary>
[BridgeContract(typeof(IPrepareResult))]
public sealed record PrepareResult
{
    /// <summary>The controls the agreement form exposes for filling, in order.</summary>
    public required IReadOnlyList<PreparedControl> Controls { get; init; }

    /// <summary>The template's slot grammar, keyed by slot name.</summary>
    public required IReadOnlyDictionary<string, TemplateSlotDefinition> Slots { get; init; }

    /// <summary>Keys supplied that the form did not declare.</summary>
    public required IReadOnlyList<string> UndeclaredFields { get; init; }

    /// <summary>
    /// The template form.
    /// </summary>
    public required Template Form { get; init; }

    /// <summary>
    /// The importer that produced the form.
    /// </summary>
    public required string Importer { get; init; }

    /// <summary>
    /// Informational notes collected during field inference.
    /// </summary>
    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>
    /// Advisory guidance carried from the template form. Empty when the form
    /// declares none.
    /// </summary>
    public required IReadOnlyList<TemplateGuidance> Guidance { get; init; }

    /// <summary>
    /// Named document regions, keyed by name. Empty when none are declared.
    /// </summary>
    public IReadOnlyDictionary<string, TemplateRegion> Regions { get; init; } = new Dictionary<string, TemplateRegion>();

    /// <summary>
    /// The named docx styles this element declares. Empty for any element
    /// that declares none.
    /// </summary>
    public IReadOnlyList<WordStyle> Styles { get; init; } = [];
}
