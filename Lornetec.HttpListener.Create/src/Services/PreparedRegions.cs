using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Reads a prepared template's content controls into region rules and unwraps an authoring control,
/// turning a control into a region owned by the template's own region tag.
/// </summary>
public static partial class PreparedRegions
{
    public const string If = "if";
    public const string Repeat = "repeat";
    public const string Clause = "clause";
    public const string Clauses = "clauses";
    public const string Named = "region";

    /// <summary>Wording from the library, such as an execution block.</summary>
    public const string Block = "block";

    /// <summary>An owner tag such as "if: field" or "clause: id" on a control's tag or alias.</summary>
    [GeneratedRegex(@"^\s*(if|repeat|clauses|clause|block|region)\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex OwnerTag();

    /// <summary>
    /// A control's proposed region: an existing region tag keeps its id, then a repeating section,
    /// then an owner tag in the control's tag, then in its alias.
    /// </summary>
    public static MarkedRegion Proposed(SdtElement sdt, string tag, string title)
    {
        // A control already tagged as a region keeps the leading part of its tag's path as both
        // name and kept id, so Take reuses that id instead of deriving one from the name.
        if (RegionTag.Parse(tag) is { } owner)
        {
            return new MarkedRegion(Named, LogicPath.Split(owner.Item2).Item1, LogicPath.Split(owner.Item2).Item1);
        }
        // A repeating section is checked before owner tags, so a repeating section tagged "if: x"
        // still becomes a repeat; its name falls back from title to tag to "items".
        if (sdt.SdtProperties?.ChildElements.Any(element => element.LocalName == "repeatingSection") == true)
        {
            return new MarkedRegion(Repeat, title ?? tag ?? "items", null);
        }
        // The tag is tried before the alias, so when both hold an owner tag the tag's kind and
        // name win; a null candidate is skipped.
        foreach (string candidate in new[] { tag, title })
        {
            Match match = candidate == null ? null : OwnerTag().Match(candidate);
            if (match is { Success: true })
            {
                return new MarkedRegion(match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value, null);
            }
        }
        // Null means the control is not proposed as a region at all.
        return null;
    }

    /// <summary>
    /// Author an already-placed control in place and record its rule among the regions. A run-level
    /// control is returned to fix: a region is whole paragraphs, rows or a whole table, never wrapped
    /// text inside a sentence.
    /// </summary>
    /// <param name="form">Null for a clause, which carries no condition of its own.</param>
    public static PreparedControl Take(
        SdtElement sdt,
        MarkedRegion marked,
        string templateId,
        Dictionary<string, TemplateRegion> regions,
        Template previous,
        Template form,
        string was)
    {
        // Only a block-level control becomes a region; any other is returned with ToFix set and
        // nothing is added to regions.
        if (sdt is not SdtBlock)
        {
            // Another template's tag on this control is left alone; our own is cleared.
            if (RegionTag.Parse(DocumentAssembly.TagOf(sdt))?.Item1 == templateId)
            {
                sdt.SdtProperties?.RemoveAllChildren<Tag>();
            }
            return new PreparedControl { Was = was, ToFix = true, Note = "is inside a line of text; a part is whole paragraphs, rows or a table, so select whole paragraphs and mark them again" };
        }
        // A repeat's name is reduced to its field where one can be read from it, so the id and
        // rule follow the field rather than the wording.
        string name = marked.Kind == Repeat ? TemplateAuthoring.FieldFrom(marked.Name) ?? marked.Name : marked.Name;
        // The id must be new in this pass and not retired by the previous version, so a removed
        // region's id is never reused for different content.
        string id = Unique(marked.KeptId ?? IdFrom(name), regions, previous);
        // A rule already in the form or the previous version wins over one derived from the
        // marking, so re-preparing keeps edited rules.
        TemplateRegion rule = form?.Regions.GetValueOrDefault(id) ?? previous?.Regions.GetValueOrDefault(id)
            ?? Rule(marked with { Name = name }, form ?? previous);
        regions[id] = rule;

        SdtProperties properties = sdt.SdtProperties;
        // Any earlier tag is replaced so the control carries exactly one tag, this template's
        // region tag.
        properties.RemoveAllChildren<Tag>();
        properties.Append(new Tag { Val = RegionTag.Of(templateId, id) });
        // An alias the author set is kept; only a missing one is filled from the id.
        if (properties.GetFirstChild<SdtAlias>() == null)
        {
            properties.PrependChild(new SdtAlias { Val = TemplateVersions.Humanised(id) });
        }
        // A kept library block whose content still holds nested controls is replaced by a placeholder naming the block.
        if (rule.Block != null && marked.KeptId != null && sdt is SdtBlock block && block.SdtContentBlock is { } content
            && content.Descendants<SdtElement>().Any())
        {
            content.RemoveAllChildren();
            content.Append(
                new Paragraph(
                    new Run(new Text("[" + (rule.Description ?? TemplateVersions.Humanised(id)) + "]"))));
        }
        // Unwrapping comes after tagging, which works on this control's own properties and is
        // untouched by it.
        Unwrap(sdt);
        return new PreparedControl { Was = was, RegionId = id, Note = Describe(rule, form ?? previous) };
    }

    /// <summary>
    /// A control's region is its paragraphs: repeating-section chrome on it and inside it must go,
    /// keeping the content of each repeated item in place.
    /// </summary>
    private static void Unwrap(SdtElement sdt)
    {
        // ToList takes a copy first, since removing elements while enumerating the live child list
        // would break the loop.
        foreach (OpenXmlElement repeating in sdt.SdtProperties.ChildElements
            .Where(element => element.LocalName == "repeatingSection").ToList())
        {
            repeating.Remove();
        }
        foreach (SdtElement inner in sdt.Descendants<SdtElement>()
            .Where(inner => inner.SdtProperties?.ChildElements.Any(element => element.LocalName == "repeatingSectionItem") == true).ToList())
        {
            // Each item's content moves out just before the item, keeping order: children A, B
            // give A, inner, then A, B, inner, and then the item is removed.
            List<OpenXmlElement> held = inner.ChildElements.FirstOrDefault(element => element.LocalName == "sdtContent")
                ?.ChildElements.ToList() ?? new List<OpenXmlElement>();
            foreach (OpenXmlElement child in held)
            {
                // An OpenXml element that still has a parent cannot be inserted elsewhere, so it
                // is detached first.
                child.Remove();
                inner.InsertBeforeSelf(child);
            }
            inner.Remove();
        }
    }

    /// <summary>
    /// The rule a prepared control implies by its marked kind and name; a kind whose name gives no field gets an empty rule.
    /// </summary>
    private static TemplateRegion Rule(MarkedRegion marked, Template form) => marked.Kind switch
    {
        If when TemplateAuthoring.FieldFrom(marked.Name) is { } field => new TemplateRegion
        {
            When = form?.Field(field)?.Type != "bool" && form?.Field(field) != null
                ? new TemplateCondition { Field = field, Answered = true }
                : new TemplateCondition { Field = field, EqualTo = "Yes" },
        },
        Repeat when TemplateAuthoring.FieldFrom(marked.Name) is { } field => new TemplateRegion { Repeat = field },
        Clause => new TemplateRegion { Clause = marked.Name.Trim().ToLowerInvariant() },
        Clauses when TemplateAuthoring.FieldFrom(marked.Name) is { } field => new TemplateRegion { Clauses = field },
        Block => new TemplateRegion { Block = marked.Name.Trim().ToLowerInvariant() },
        _ => new TemplateRegion(),
    };

    /// <summary>
    /// Checked in this order, so a region with both a repeat and a condition is described as
    /// repeated.
    /// </summary>
    public static string Describe(TemplateRegion region, Template form) => region.Repeat is not null
        ? "repeated for each " + (form?.Field(region.Repeat) is { } field ? (field.Item ?? field.Label).ToLowerInvariant() : "item of a list")
        : region.Clause != null ? "holds a clause from the library"
        : region.Clauses is not null ? "holds the clauses chosen in “" + (form?.Field(region.Clauses)?.Label ?? "a question") + "”"
        : region.Block != null ? "holds wording from the library, such as an execution block"
        : region.When != null ? "shown only when its condition holds"
        : "always shown until you give it a rule";

    /// <summary>
    /// "PaymentTerms 2" becomes "payment-terms-2": a space goes before each capital that follows a
    /// lowercase letter or digit, then every run of anything but a-z and 0-9 becomes one hyphen.
    /// </summary>
    internal static string IdFrom(string named)
    {
        string[] words = Regex.Split(Regex.Replace(named.Trim(), "(?<=[a-z0-9])(?=[A-Z])", " ").ToLowerInvariant(), "[^a-z0-9]+");
        string id = string.Join('-', words.Where(word => word.Length > 0));
        // An id must start with a letter: "2nd" becomes "region-2nd", and a name with no usable
        // characters becomes "region".
        if (id.Length == 0 || !char.IsAsciiLetter(id[0]))
        {
            id = Named + (id.Length == 0 ? string.Empty : "-" + id);
        }
        // Ids are capped at 40 characters, without a trailing hyphen left by the cut.
        return id.Length > 40 ? id[..40].TrimEnd('-') : id;
    }

    private static string Unique(string id, Dictionary<string, TemplateRegion> regions, Template previous)
    {
        bool taken(string candidate) => regions.ContainsKey(candidate) || previous?.Retired.Regions.Contains(candidate) == true;
        if (!taken(id))
        {
            return id;
        }
        // Suffixes start at 2: "terms" taken gives "terms-2", then "terms-3".
        for (int n = 2; ; ++n)
        {
            if (!taken($"{id}-{n}"))
            {
                return $"{id}-{n}";
            }
        }
    }
}

/// <summary>A placed region of an assembled document, as the wire exposes it.</summary>
public sealed class RegionWire
{
    public required string Path { get; init; }

    /// <summary>The stable region id.</summary>
    public required string Region { get; init; }

    public string Item { get; init; }
    public string Parent { get; init; }

    public required string Run { get; init; }

    public required string Kind { get; init; }

    /// <summary>The library clause a clause placement resolves to; null for any other region.</summary>
    public string Clause { get; init; }

    /// <summary>The clause version this document placed; null for any other region.</summary>
    public int? ClauseVersion { get; init; }

    /// <summary>The refilled region OOXML, or null when it is not sent.</summary>
    public string Ooxml { get; init; }

    /// <summary>Refilled table cell OOXML values of a row; null when not sent and for non-row regions.</summary>
    public IReadOnlyList<string> Cells { get; init; }

    /// <summary>Table cell shading values of a row; null when not sent and for non-row regions.</summary>
    public IReadOnlyList<string> Shading { get; init; }
}
