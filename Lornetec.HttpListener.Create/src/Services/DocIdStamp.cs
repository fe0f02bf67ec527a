using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Stamps a document with its DMS identifier. The stamp is a tagged content control in a header, a footer or
/// the body. The same values go into the document's custom properties.
/// </summary>
public static partial class DocIdStamp
{
    /// <summary>The tag of the content control that carries the stamp.</summary>
    public const string Tag = "lornetec:docid";

    public const string DocIdProperty = "LornetecDocId";
    public const string VersionProperty = "LornetecDocVersion";
    public const string ClientProperty = "LornetecClient";
    public const string MatterProperty = "LornetecMatter";

    public const string DefaultFormat = "{docId}";

    /// <summary>The setting values a placement may take.</summary>
    public static readonly IReadOnlyDictionary<string, DocIdPlacement> Placements =
        new Dictionary<string, DocIdPlacement>(StringComparer.Ordinal)
        {
            ["footer"] = DocIdPlacement.Footer,
            ["footerNotFirst"] = DocIdPlacement.FooterNotFirst,
            ["end"] = DocIdPlacement.End,
            ["header"] = DocIdPlacement.Header,
            ["headerNotFirst"] = DocIdPlacement.HeaderNotFirst
        };

    /// <summary>
    /// The tokens a format may use. The values of tokens the sender did not supply are left blank rather than
    /// invented, so a document is never stamped with a number Create did not have.
    /// </summary>
    public static readonly IReadOnlyList<string> Tokens =
    [
        "docId", "number", "version", "library", "client", "clientName", "matter", "matterName",
        "author", "initials", "date"
    ];

    /// <summary>The format identifier that every custom document property carries.</summary>
    private const string CustomFormat = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";

    /// <summary>Whether every document filed on this install is stamped.</summary>
    public static bool On(ICreateSettings settings) =>
        string.Equals(FirmOnly(settings, "filing.docId"), "on", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The stamping a template asks for, where the template may. A template overrides the firm's format and
    /// placement, but never its old-stamp handling. It may switch stamping off, but never switches it on when
    /// the firm has it off.
    /// </summary>
    public static DocIdRules? RulesFor(ICreateSettings settings, Configuration.Template? template)
    {
        // A firm that is off always yields null. A template can only turn stamping off.
        if (!On(settings) || template?.DocId?.Off == true)
        {
            return null;
        }

        var placement = template?.DocId?.Placement ?? FirmOnly(settings, "filing.docIdPlacement");
        var (stamps, fields) = OldStampsFor(settings);
        // A placement name that is unknown falls back to Footer. The style always comes from the
        // firm, never from the template.
        return new(
            template?.DocId?.Format ?? FirmOnly(settings, "filing.docIdFormat") ?? DefaultFormat,
            placement is not null && Placements.TryGetValue(placement, out var found) ? found : DocIdPlacement.Footer,
            FirmOnly(settings, "filing.docIdStyle"),
            stamps,
            fields);
    }

    /// <summary>What to do with a stamp the document already carries from another library or an earlier numbering.</summary>
    public static (OldStampHandling Handling, IReadOnlyList<string> Fields) OldStampsFor(ICreateSettings settings) =>
        ((FirmOnly(settings, "filing.docIdOldStamps")?.ToLowerInvariant()) switch
        {
            "replace" => OldStampHandling.Replace,
            "remove" => OldStampHandling.Remove,
            _ => OldStampHandling.Leave
        },
        FirmOnly(settings, "filing.docIdOldStampFields")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? []);

    /// <summary>The kind of part that a placement puts the stamp in.</summary>
    public static string KindOf(DocIdPlacement placement) => placement switch
    {
        DocIdPlacement.End => "body",
        DocIdPlacement.Header or DocIdPlacement.HeaderNotFirst => "header",
        _ => "footer"
    };

    /// <summary>
    /// Splits an identifier into three parts. The library comes before a '!'. The number follows it. The version
    /// comes after the last '.' and is 1 when none is given.
    /// </summary>
    public static DocIdParts Imanage(string id)
    {
        var bang = id.IndexOf('!');
        var separator = id.LastIndexOf('.');
        // The version is taken only from a '.' that comes after the '!'. NumberStyles.None rejects
        // signs and spaces. "LIB!1234.5" gives library LIB, number 1234 and version 5. "1234"
        // gives number 1234 and version 1. "LIB!1234.x" still ends the number at the '.', but the
        // version is 1.
        var version = separator > bang && int.TryParse(id.AsSpan(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var named)
            ? named : 1;
        var numberStart = bang + 1;
        var numberEnd = separator > bang ? separator : id.Length;
        // A library needs at least one character before the '!'. "!1234" gives no library and the
        // number 1234.
        return new(id[numberStart..numberEnd], version, id, bang > 0 ? id[..bang] : null);
    }

    private static string? FirmOnly(ICreateSettings settings, string key)
    {
        var source = settings.SourceOf(key);
        // Only firm policy and office defaults count, so a user-level value of these keys is
        // ignored. A blank value also reads as null so that callers fall back.
        return source is SettingSource.Policy or SettingSource.Firm
            && settings.Get(key)?.Trim() is { Length: > 0 } value ? value : null;
    }

    /// <summary>What is wrong with a format, such as being blank or using an unknown token in braces, or null when nothing is.</summary>
    public static string? FormatProblem(string format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return "A DocID's format needs at least one token, such as {docId}.";
        }

        // Tokens match case-sensitively, so "{DocId}" is reported. Only the first unknown token is
        // named. Braced text that is not all letters, such as "{doc_id}", is not a token and is
        // left as written.
        var unknown = TokenPattern().Matches(format).Select(match => match.Groups[1].Value)
            .FirstOrDefault(token => !Tokens.Contains(token));
        return unknown is null
            ? null
            : $"'{{{unknown}}}' is not a DocID token; use {string.Join(", ", Tokens.Select(token => "{" + token + "}"))}.";
    }

    /// <summary>The setting name of a placement, for a report's words.</summary>
    public static string PlacementName(DocIdPlacement placement) =>
        Placements.First(place => place.Value == placement).Key;

    /// <summary>What is wrong with a placement name, or null when it is a known one.</summary>
    public static string? PlacementProblem(string placement) =>
        Placements.ContainsKey(placement) ? null : $"The DocID goes in {string.Join(", ", Placements.Keys)}, not '{placement}'.";

    /// <summary>
    /// Unknown tokens stay as written. The result is trimmed, so blank tokens at either end leave
    /// no stray spaces. For example, "{docId} {matter}" without a matter gives just the identifier.
    /// The version is formatted invariantly, but the date uses the culture's short date pattern.
    /// </summary>
    public static string Text(string format, DocIdParts parts, MatterRecord? matter, PersonRecord? author, DateOnly date, CultureInfo culture) =>
        TokenPattern().Replace(format, match => match.Groups[1].Value switch
        {
            "docId" => parts.Native,
            "number" => parts.Number,
            "version" => parts.Version.ToString(CultureInfo.InvariantCulture),
            "library" => parts.Library ?? string.Empty,
            "client" => matter?.ClientNumber ?? string.Empty,
            "clientName" => matter?.ClientName ?? string.Empty,
            "matter" => matter?.Number ?? string.Empty,
            "matterName" => matter?.Description ?? string.Empty,
            "author" => author?.Name ?? string.Empty,
            "initials" => author?.Initials ?? string.Empty,
            "date" => date.ToString(culture.DateTimeFormat.ShortDatePattern, culture),
            _ => match.Value
        }).Trim();

    /// <summary>The same identifier as custom document properties. The client and matter are included when they are known.</summary>
    public static IReadOnlyDictionary<string, string> Properties(DocIdParts parts, MatterRecord? matter) =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [DocIdProperty] = parts.Native,
            [VersionProperty] = parts.Version.ToString(CultureInfo.InvariantCulture)
        }
        .Concat(matter is { ClientNumber.Length: > 0 } ? [new KeyValuePair<string, string>(ClientProperty, matter.ClientNumber)] : [])
        .Concat(matter is { Number.Length: > 0 } ? [new KeyValuePair<string, string>(MatterProperty, matter.Number)] : [])
        .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>
    /// Stamps the document with the text where the rules place it. It also writes the given properties to the
    /// document's custom properties.
    /// </summary>
    public static byte[] Apply(byte[] docx, string text, IReadOnlyDictionary<string, string> properties, DocIdRules rules)
    {
        using var document = new MemoryStream();
        // The input is copied into a growable stream so the package can be edited and resized, and
        // the caller's array is never written to.
        document.Write(docx);
        using (var package = WordprocessingDocument.Open(document, isEditable: true))
        {
            // A package without a main part or body cannot be stamped, and it is rejected before
            // anything is changed.
            var main = package.MainDocumentPart ?? throw new InvalidDataException("The document has no body.");
            var body = main.Document?.Body ?? throw new InvalidDataException("The document has no body.");
            // Stamps from another library or an earlier numbering are handled as the firm's settings say.
            foreach (var root in Roots(main).Cast<OpenXmlElement>().Append(body))
            {
                // Old stamps are handled before the tagged controls are gathered, so the scan
                // below sees their result.
                OldDocIdStamps.Handle(root, rules.OldStamps, rules.OldStampFields);
            }

            // An existing stamp in a part that should carry one is refreshed. A stamp anywhere else is removed.
            var targets = Targets(main, body, rules.Placement);
            // The list is taken up front because SetText and RemoveStamp change the trees while
            // the loop runs.
            foreach (var control in Roots(main).Cast<OpenXmlElement>().Append(body).SelectMany(root => root.Descendants<SdtElement>()).Where(IsStamp).ToList())
            {
                // Targets holds the Header, Footer or Body elements themselves, so this is a
                // reference comparison with the container.
                if (targets.Contains(Container(control, body)))
                {
                    SetText(control, text);
                }
                else
                {
                    RemoveStamp(control);
                }
            }

            // Every target without a stamp gets a new paragraph. It uses the firm's DocID style when the
            // document defines it. In the body, the paragraph goes before the final section properties.
            var form = rules.Style is null ? null : StampParagraphProperties(main, rules.Style);
            // A target whose stamp was refreshed above already has one and gets no second.
            foreach (var target in targets.Where(target => !target.Descendants<SdtElement>().Any(IsStamp)))
            {
                // Each target gets its own clone, since an element can have only one parent.
                var paragraph = StampParagraph(text, form?.CloneNode(true));
                // The body's final section properties must remain its last child.
                if (target is Body bodyPart && bodyPart.LastChild is SectionProperties section)
                {
                    section.InsertBeforeSelf(paragraph);
                }
                else
                {
                    target.Append(paragraph);
                }
            }

            foreach (var root in Roots(main))
            {
                root.Save();
            }

            main.Document.Save();
            WriteProperties(package, properties);
        }

        // The bytes are read only after the package is disposed, when it has finished writing into
        // the stream.
        return document.ToArray();
    }

    /// <summary>
    /// Removes every stamp, along with the identifier and version properties. Old stamps are handled as the
    /// rules say. The document is returned unchanged when there is nothing to remove.
    /// </summary>
    /// <remarks>Other custom properties, the client and matter among them, are left as written.</remarks>
    public static byte[] Remove(byte[] docx, DocIdRules rules)
    {
        using var document = new MemoryStream();
        document.Write(docx);
        using (var package = WordprocessingDocument.Open(document, isEditable: true))
        {
            var main = package.MainDocumentPart;
            // Headers, footers and the body.
            var roots = (main is null ? [] : Roots(main).Cast<OpenXmlElement>().ToList())
                .Concat(main?.Document?.Body is { } bodyPart ? [bodyPart] : []);
            // Handle is called before the || so it runs on every root. With the operands swapped,
            // the first true result would stop the later headers, footers and the body from being
            // handled at all.
            var renamed = roots.Aggregate(false, (any, root) => OldDocIdStamps.Handle(root, rules.OldStamps, rules.OldStampFields) || any);
            var stamps = roots.SelectMany(root => root.Descendants<SdtElement>()).Where(IsStamp).ToList();
            if (stamps.Count == 0 && !renamed)
            {
                // When nothing is found, the caller's array itself comes back and the custom
                // properties are not touched.
                return docx;
            }

            foreach (var control in stamps)
            {
                RemoveStamp(control);
            }

            // The ! cannot fail here. Without a main part there are no roots, and then the method
            // has already returned at 254.
            foreach (var root in Roots(main!))
            {
                root.Save();
            }

            main!.Document.Save();

            if (package.CustomFilePropertiesPart?.Properties is { } properties)
            {
                // ToList because properties are removed while they are being listed.
                foreach (var property in properties.Elements<CustomDocumentProperty>()
                    .Where(property => property.Name?.Value is DocIdProperty or VersionProperty).ToList())
                {
                    property.Remove();
                }

                properties.Save();
            }
        }

        return document.ToArray();
    }

    /// <summary>Every header and footer, so an existing stamp is found whichever part holds it.</summary>
    private static IEnumerable<OpenXmlPartRootElement> Roots(MainDocumentPart main) =>
        main.HeaderParts.Select(part => part.Header)
            .Concat<OpenXmlPartRootElement?>(main.FooterParts.Select(part => part.Footer))
            .OfType<OpenXmlPartRootElement>();

    /// <summary>The header, footer or body that holds a control.</summary>
    private static OpenXmlElement? Container(SdtElement control, Body body) =>
        control.Ancestors<Header>().FirstOrDefault() ?? (OpenXmlElement?)control.Ancestors<Footer>().FirstOrDefault() ?? body;

    /// <summary>
    /// The parts a stamp belongs in. For the end placement this is the body. Otherwise it is every section's
    /// default header or footer, its even one when even and odd headers are on, and its own first-page one.
    /// For the placements that skip the first page, the first section gets a first page of its own. Its parts
    /// are copied from the defaults without their stamps.
    /// </summary>
    private static HashSet<OpenXmlElement> Targets(MainDocumentPart main, Body body, DocIdPlacement placement)
    {
        if (placement == DocIdPlacement.End)
        {
            return [body];
        }

        var header = placement is DocIdPlacement.Header or DocIdPlacement.HeaderNotFirst;
        var firstPageOnly = placement is DocIdPlacement.FooterNotFirst or DocIdPlacement.HeaderNotFirst;
        // With even and odd headers on, even pages draw a part of their own, which needs the stamp too.
        var evenOddHeaders = main.DocumentSettingsPart?.Settings?.GetFirstChild<EvenAndOddHeaders>() is { Val: null or { Value: true } };
        // This covers sections ending inside paragraphs as well as the body's final one, in
        // document order. Index 0 is therefore the document's first section.
        var sections = body.Descendants<SectionProperties>().ToList();
        // A set, because sections that share a part would otherwise list it once for each section.
        var decorated = new HashSet<OpenXmlElement>();
        for (var index = 0; index < sections.Count; index++)
        {
            var section = sections[index];
            // A section without a default part of its own shares the one before it. Only the first section
            // gets a new part.
            if (PartOf(main, section, header, HeaderFooterValues.Default) is { } stamped)
            {
                decorated.Add(stamped);
            }
            else if (index == 0)
            {
                decorated.Add(AddPart(main, section, header, HeaderFooterValues.Default, []));
            }

            if (evenOddHeaders && PartOf(main, section, header, HeaderFooterValues.Even) is { } even)
            {
                decorated.Add(even);
            }

            // For the not-first placements, the first section's first-page parts are never added
            // to the targets. Any stamp found in them is therefore removed below. This holds
            // whether or not the section already had a title page.
            if (index == 0 && firstPageOnly)
            {
                // The first page gets parts of its own, copied from the defaults without their stamps.
                if (!HasTitlePage(section))
                {
                    // A title page switches both the header and the footer of the first page. Both
                    // kinds therefore get a first-page part, not only the kind that carries the
                    // stamp. A kind that already has a first-page part keeps it.
                    SetTitlePage(section);
                    foreach (var kind in HeaderThenFooter)
                    {
                        if (PartOf(main, section, kind, HeaderFooterValues.First) is null)
                        {
                            AddPart(main, section, kind, HeaderFooterValues.First, FirstPageCopy(main, section, kind));
                        }
                    }
                }
            }
            else if (HasTitlePage(section) && PartOf(main, section, header, HeaderFooterValues.First) is { } kept)
            {
                // A first page with a part of its own carries the stamp there.
                decorated.Add(kept);
            }
        }

        return decorated;
    }

    /// <summary>The part a section points at for a kind and type, or null.</summary>
    private static OpenXmlPartRootElement? PartOf(MainDocumentPart main, SectionProperties section, bool header, HeaderFooterValues type)
    {
        var identifier = header
            ? section.Elements<HeaderReference>().FirstOrDefault(reference => (reference.Type?.Value ?? HeaderFooterValues.Default) == type)?.Id?.Value
            : section.Elements<FooterReference>().FirstOrDefault(reference => (reference.Type?.Value ?? HeaderFooterValues.Default) == type)?.Id?.Value;
        // An identifier that points at a part of the other kind yields null, just as a missing
        // reference does.
        return identifier is null ? null : main.GetPartById(identifier) switch
        {
            HeaderPart part when header => part.Header,
            FooterPart part when !header => part.Footer,
            _ => null
        };
    }

    private static OpenXmlPartRootElement AddPart(MainDocumentPart main, SectionProperties section, bool header,
        HeaderFooterValues type, IEnumerable<OpenXmlElement> content)
    {
        OpenXmlPartRootElement created;
        string identifier;
        if (header)
        {
            var part = main.AddNewPart<HeaderPart>();
            part.Header = new Header(content);
            created = part.Header;
            identifier = main.GetIdOfPart(part);
        }
        else
        {
            var part = main.AddNewPart<FooterPart>();
            part.Footer = new Footer(content);
            created = part.Footer;
            identifier = main.GetIdOfPart(part);
        }

        // References lead the section properties.
        section.InsertAt<OpenXmlElement>(header ? new HeaderReference() { Type = type, Id = identifier } : new FooterReference() { Type = type, Id = identifier }, 0);
        return created;
    }

    /// <summary>
    /// The content for a new first-page part: a copy of the section's default part without its stamps. A blank
    /// paragraph is used instead when there is no default part, when it is empty, or when it has relationships
    /// (images, links) that a copy would not carry over.
    /// </summary>
    private static IEnumerable<OpenXmlElement> FirstPageCopy(MainDocumentPart main, SectionProperties section, bool header)
    {
        var source = PartOf(main, section, header, HeaderFooterValues.Default);
        if (source is not { OpenXmlPart: { } container } || container.Parts.Any() || container.ExternalRelationships.Any() || container.HyperlinkRelationships.Any())
        {
            return [new Paragraph()];
        }

        var content = source?.ChildElements.Select(child => child.CloneNode(true)).ToList() ?? [];
        foreach (var control in content.SelectMany(child => child.Descendants<SdtElement>()).Where(IsStamp).ToList())
        {
            RemoveStamp(control);
        }

        return content.Count == 0 ? [new Paragraph()] : content;
    }

    private static bool HasTitlePage(SectionProperties section) =>
        section.GetFirstChild<TitlePage>() is { Val: null or { Value: true } };

    /// <summary>
    /// Makes the first page use its own header and footer. A new title-page mark goes before the section
    /// elements that the schema orders after it.
    /// </summary>
    private static void SetTitlePage(SectionProperties section)
    {
        if (section.GetFirstChild<TitlePage>() is { } titlePage)
        {
            // Clearing the value switches on a title page that was explicitly off.
            titlePage.Val = null;
            return;
        }

        var anchor = section.ChildElements.FirstOrDefault(child => child is TextDirection or BiDi or GutterOnRight or DocGrid or PrinterSettingsReference or SectionPropertiesChange);
        if (anchor is null)
        {
            section.Append(new TitlePage());
        }
        else
        {
            anchor.InsertBeforeSelf(new TitlePage());
        }
    }

    private static bool IsStamp(SdtElement control) =>
        control.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value == Tag;

    /// <summary>Removes the control with its whole paragraph when that paragraph held nothing else.</summary>
    private static void RemoveStamp(SdtElement control)
    {
        var paragraph = control.Ancestors<Paragraph>().FirstOrDefault();
        control.Remove();
        // The paragraph stays when it still has text or holds another content control.
        if (paragraph is not null && string.IsNullOrWhiteSpace(paragraph.InnerText) && !paragraph.Descendants<SdtElement>().Any())
        {
            paragraph.Remove();
        }
    }

    /// <summary>Whether the document defines the paragraph style that the stamp is to be written in.</summary>
    public static bool TakesStyle(byte[] docx, string style)
    {
        using var opened = new MemoryStream(docx, writable: false);
        using var package = WordprocessingDocument.Open(opened, isEditable: false, WordFile.Settings);
        var main = package.MainDocumentPart;
        return main is not null && StampParagraphProperties(main, style) is not null;
    }

    /// <summary>
    /// Paragraph properties that apply the style, found by name or id, when it is a paragraph style. Otherwise
    /// the result is null.
    /// </summary>
    private static ParagraphProperties? StampParagraphProperties(MainDocumentPart main, string style)
    {
        if (style is null)
        {
            return null;
        }

        // The display name matches case-insensitively and the id matches exactly. The style id is
        // always what goes into the paragraph, because pStyle refers to ids.
        var definition = main.StyleDefinitionsPart?.Styles?.Elements<Style>()
            .FirstOrDefault(candidate => string.Equals(candidate.StyleName?.Val?.Value, style, StringComparison.OrdinalIgnoreCase)
                                        || candidate.StyleId?.Value == style);
        // Character, table and numbering styles are rejected, since only a paragraph style can be
        // set on the paragraph.
        if (definition?.Type?.Value != StyleValues.Paragraph || definition.StyleId?.Value is not { } identifier)
        {
            return null;
        }

        return new(new ParagraphStyleId() { Val = identifier });
    }

    /// <summary>
    /// A paragraph holding the stamp's tagged content control. When paragraph properties are given, they come
    /// first.
    /// </summary>
    private static Paragraph StampParagraph(string text, OpenXmlElement? properties)
    {
        var paragraph = new Paragraph(
            new SdtRun(
                new SdtProperties(new Tag() { Val = Tag }, new SdtAlias() { Val = "DocID" }),
                new SdtContentRun(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }))));

        // Paragraph properties lead the paragraph.
        if (properties is not null)
        {
            paragraph.PrependChild(properties);
        }

        return paragraph;
    }

    /// <summary>Replaces the control's text and keeps the first run with its formatting.</summary>
    private static void SetText(SdtElement control, string text)
    {
        // These are all runs under the control, including those in nested paragraphs. Only the
        // first survives.
        var runs = control.Descendants<Run>().ToList();
        if (runs.Count == 0)
        {
            // A control without runs gets one. Block content needs a paragraph around it.
            if (control.Elements().FirstOrDefault(element => element is SdtContentRun or SdtContentBlock) is { } content)
            {
                content.Append(content is SdtContentBlock
                    ? new Paragraph(new Run(new Text(text)))
                    : new Run(new Text(text)));
            }
            return;
        }
        var first = runs[0];
        foreach (var extra in runs.Skip(1))
        {
            extra.Remove();
        }

        // Only Text children are dropped. The run properties stay, so the new text keeps the first
        // run's formatting.
        first.RemoveAllChildren<Text>();
        first.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }

    private static void WriteProperties(WordprocessingDocument document, IReadOnlyDictionary<string, string> values)
    {
        // The custom properties part and its root are created when the document has none.
        var part = document.CustomFilePropertiesPart ?? document.AddCustomFilePropertiesPart();
        part.Properties ??= new DocumentFormat.OpenXml.CustomProperties.Properties();
        var properties = part.Properties;
        // Existing properties with the names about to be written are dropped first, so each name
        // appears once afterwards.
        foreach (var property in properties.Elements<CustomDocumentProperty>()
            .Where(property => property.Name?.Value is { } name && values.ContainsKey(name)).ToList())
        {
            property.Remove();
        }

        // Custom property ids below 2 are reserved, so numbering starts at 2 even when no property
        // is left. Otherwise it goes one past the highest remaining id. For example, kept ids 2, 3
        // and 7 give 8, 9, … to the new properties. An empty set gives 0 + 1, which is raised to
        // 2.
        var identifier = Math.Max(2, properties.Elements<CustomDocumentProperty>().Select(property => property.PropertyId?.Value ?? 0).DefaultIfEmpty().Max() + 1);
        foreach (var (name, value) in values)
        {
            properties.Append(new CustomDocumentProperty(new VTLPWSTR(value))
            {
                FormatId = CustomFormat,
                PropertyId = identifier++,
                Name = name
            });
        }

        properties.Save();
    }

    /// <summary>A token: letters in braces.</summary>
    [GeneratedRegex(@"\{([A-Za-z]+)\}")]
    private static partial Regex TokenPattern();

    /// <summary>
    /// True stands for header and false for footer, matching the header parameter of PartOf and
    /// AddPart.
    /// </summary>
    private static readonly bool[] HeaderThenFooter = [true, false];
}
