/*
 * Template definition read from template.json through System.Text.Json, with each property backed
 * by a readonly field so that values missing from the JSON keep the field's initial value.
 * Properties marked JsonIgnore are either set by the code that builds the record, such as Library
 * and Directory, or computed on every read from the stored values, such as Key, Needs,
 * FileToFolder and WordTemplatePath. Tags are passed through TemplateTags.Normalise when set, and
 * Field looks up a declared field by id.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Represents a template definition loaded from a directory containing template.json and template.docx.
/// </summary>
public sealed record Template
{
    /// <summary>
    /// Field initialisers run before init accessors, so Schema is 2 only when the JSON gives no
    /// value.
    /// </summary>
    private readonly int _Schema = 2;
    /// <summary>
    /// No initialiser, so this stays null when the JSON omits it; the same holds for every other
    /// field here without one.
    /// </summary>
    private readonly string _MinDesktopVersion;
    private readonly string _Id;
    private readonly string _Library;
    private readonly int _Version;
    private readonly string _Name;
    /// <summary>
    /// Description, Kind and Category fall back to empty, "letter" and "general" when absent from
    /// the JSON.
    /// </summary>
    private readonly string _Description = string.Empty;
    private readonly string _Kind = "letter";
    private readonly string _Category = "general";
    private readonly IReadOnlyList<string> _Tags = [];
    private readonly IReadOnlyList<TemplateField> _Fields = [];
    private readonly IReadOnlyList<TemplateGroup> _Groups = [];
    /// <summary>
    /// Slots and Regions start as empty dictionaries, so reading them without a JSON value yields
    /// no entries rather than null.
    /// </summary>
    private readonly IReadOnlyDictionary<string, TemplateSlotDefinition> _Slots = new Dictionary<string, TemplateSlotDefinition>();
    private readonly IReadOnlyDictionary<string, TemplateRegion> _Regions = new Dictionary<string, TemplateRegion>();
    private readonly TemplateRetired _Retired = new TemplateRetired();
    private readonly IReadOnlyList<TemplateMigration> _Migrations = [];
    private readonly IReadOnlyList<TemplateGuidance> _Guidance = [];
    private readonly string _FileTo;
    private readonly TemplateDocId _DocId;
    private readonly IReadOnlyList<TemplateCompanion> _Companions = [];
    private readonly bool _CompanionOnly;
    /// <summary>
    /// Unlike _AlsoRequires, this has no empty default, which is why Needs guards Requires with ??
    /// before calling Contains.
    /// </summary>
    private readonly IReadOnlyList<string> _Requires;
    private readonly IReadOnlyList<string> _AlsoRequires = [];
    private readonly TemplateMustUpdate _MustUpdate;
    private readonly IReadOnlyDictionary<string, string> _Terms;
    private readonly IReadOnlyDictionary<string, string> _ClauseTerms;
    private readonly IReadOnlyDictionary<string, string> _ClauseAnswers;
    private readonly IReadOnlyDictionary<string, string> _ClauseDefaults;
    private readonly IReadOnlyDictionary<string, string> _ClauseStyles;
    private readonly string _PositionOf;
    private readonly string _Position;
    private readonly string _NegotiationNotes;
    private readonly TemplatePublished _Published;
    private readonly TemplateSeed _Seed;
    private readonly string _Directory = string.Empty;

    /// <summary>
    /// File names expected inside Directory; WordTemplatePath combines the first with it.
    /// </summary>
    public const string WordTemplateFile = "template.docx";
    public const string FormFile = "template.json";
    public const string ClauseKind = "clause";

    public int Schema
    {
        get => _Schema;
        init => _Schema = value;
    }

    public string MinDesktopVersion
    {
        get => _MinDesktopVersion;
        init => _MinDesktopVersion = value;
    }

    /// <summary>
    /// Computed by TemplateFormat.TooNew on each read and never written to or read from JSON.
    /// </summary>
    [JsonIgnore]
    public string NeedsNewerCreate => TemplateFormat.TooNew(this);

    /// <summary>
    /// Stable identifier; duplicate ids are expected across bundled and shared libraries.
    /// </summary>
    public required string Id
    {
        get => _Id;
        init => _Id = value;
    }

    /// <summary>
    /// Excluded from JSON, so it holds a value only if the constructing code sets it.
    /// </summary>
    [JsonIgnore]
    public string Library
    {
        get => _Library;
        init => _Library = value;
    }

    /// <summary>
    /// Recomputed on each read from both Id and Library, so two templates sharing an Id but with
    /// different Library values are passed to TemplateKey.Of with different inputs.
    /// </summary>
    [JsonIgnore]
    public string Key => TemplateKey.Of(Id, Library);

    /// <summary>
    /// Monotonic version; incremented when the underlying Word document is updated.
    /// </summary>
    public required int Version
    {
        get => _Version;
        init => _Version = value;
    }

    public required string Name
    {
        get => _Name;
        init => _Name = value;
    }

    public string Description
    {
        get => _Description;
        init => _Description = value;
    }

    public string Kind
    {
        get => _Kind;
        init => _Kind = value;
    }

    /// <summary>
    /// Which group of the chooser the entry belongs to.
    /// </summary>
    public string Category
    {
        get => _Category;
        init => _Category = value;
    }

    public IReadOnlyList<string> Tags
    {
        get => _Tags;
        // Only values assigned here are normalised; the empty default is stored as is.
        init => _Tags = TemplateTags.Normalise(value);
    }

    public IReadOnlyList<TemplateField> Fields
    {
        get => _Fields;
        init => _Fields = value;
    }

    public IReadOnlyList<TemplateGroup> Groups
    {
        get => _Groups;
        init => _Groups = value;
    }

    public IReadOnlyDictionary<string, TemplateSlotDefinition> Slots
    {
        get => _Slots;
        init => _Slots = value;
    }

    public IReadOnlyDictionary<string, TemplateRegion> Regions
    {
        get => _Regions;
        init => _Regions = value;
    }

    public TemplateRetired Retired
    {
        get => _Retired;
        init => _Retired = value;
    }

    public IReadOnlyList<TemplateMigration> Migrations
    {
        get => _Migrations;
        init => _Migrations = value;
    }

    public IReadOnlyList<TemplateGuidance> Guidance
    {
        get => _Guidance;
        init => _Guidance = value;
    }

    public string FileTo
    {
        get => _FileTo;
        init => _FileTo = value;
    }

    public TemplateDocId DocId
    {
        get => _DocId;
        init => _DocId = value;
    }

    public IReadOnlyList<TemplateCompanion> Companions
    {
        get => _Companions;
        init => _Companions = value;
    }

    public bool CompanionOnly
    {
        get => _CompanionOnly;
        init => _CompanionOnly = value;
    }

    public IReadOnlyList<string> Requires
    {
        get => _Requires;
        init => _Requires = value;
    }

    public IReadOnlyList<string> AlsoRequires
    {
        get => _AlsoRequires;
        init => _AlsoRequires = value;
    }

    public TemplateMustUpdate MustUpdate
    {
        get => _MustUpdate;
        init => _MustUpdate = value;
    }

    public IReadOnlyDictionary<string, string> Terms
    {
        get => _Terms;
        init => _Terms = value;
    }

    public IReadOnlyDictionary<string, string> ClauseTerms
    {
        get => _ClauseTerms;
        init => _ClauseTerms = value;
    }

    public IReadOnlyDictionary<string, string> ClauseAnswers
    {
        get => _ClauseAnswers;
        init => _ClauseAnswers = value;
    }

    public IReadOnlyDictionary<string, string> ClauseDefaults
    {
        get => _ClauseDefaults;
        init => _ClauseDefaults = value;
    }

    public IReadOnlyDictionary<string, string> ClauseStyles
    {
        get => _ClauseStyles;
        init => _ClauseStyles = value;
    }

    public string PositionOf
    {
        get => _PositionOf;
        init => _PositionOf = value;
    }

    public string Position
    {
        get => _Position;
        init => _Position = value;
    }

    public string NegotiationNotes
    {
        get => _NegotiationNotes;
        init => _NegotiationNotes = value;
    }

    /// <summary>
    /// The record of when the template was published and by whom.
    /// </summary>
    public TemplatePublished Published
    {
        get => _Published;
        init => _Published = value;
    }

    public TemplateSeed Seed
    {
        get => _Seed;
        init => _Seed = value;
    }

    [JsonIgnore]
    public IReadOnlyList<string> Needs
    {
        get
        {
            var missing = new List<string>();
            // Walks TemplateRequirements.Known in its own order and keeps each name found in
            // Requires or AlsoRequires, so names not in Known are dropped. For example, Known [a,
            // b, c], Requires [c, x] and AlsoRequires [a] give [a, c]. A null Requires counts as
            // empty.
            missing.AddRange(TemplateRequirements.Known.Where(name =>
                (Requires ?? Array.Empty<string>()).Contains(name) || AlsoRequires.Contains(name)));
            // A new collection is built on every read, so callers get a fresh copy each time.
            return [.. missing];
        }
    }

    [JsonIgnore]
    public DmsLocation FileToFolder => DmsLocation.Parse(FileTo);

    [JsonIgnore]
    public string Directory
    {
        get => _Directory;
        init => _Directory = value;
    }

    [JsonIgnore]
    public string WordTemplatePath => Path.Combine(Directory, WordTemplateFile);

    /// <summary>
    /// The declared field by id, or null.
    /// </summary>
    public TemplateField? Field(string id)
    {
        // Linear scan with ordinal, case-sensitive string equality; if several fields share an id,
        // the first in declaration order wins, and no match returns null.
        return Fields.FirstOrDefault(field => field.Id == id);
    }

    [JsonIgnore]
    public bool IsClause => Kind == ClauseKind;
}
