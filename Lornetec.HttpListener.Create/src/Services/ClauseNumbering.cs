/*
 * Builds a map from clause paragraph style ids to replacement ids, copies the replacement style
 * definitions from the host Word template into the output document, and applies the map to placed
 * content. StylesFor produces the map. CarryStyles and Apply both take that map, so StylesFor must
 * run first. When the item style is neither remapped nor numbered in the document, Apply writes
 * literal letter markers instead.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

public static class ClauseNumbering
{
	public const string HeadingStyle = "ClauseHeading";

	public const string TextStyle = "ClauseText";

	public const string ItemStyle = "ClauseItem";

	/// <summary>
	/// Shared empty result, returned whenever neither source supplies any mappings.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();

	/// <summary>
	/// Host mappings form the base and region mappings override them, matched case-sensitively.
	/// </summary>
	public static IReadOnlyDictionary<string, string> StylesFor(Configuration.Template host, Configuration.TemplateRegion? place = null)
	{
		IReadOnlyDictionary<string, string>? hostStyles = host.ClauseStyles;
		if (hostStyles is null || hostStyles.Count <= 0)
		{
			hostStyles = place?.ClauseStyles;
			if (hostStyles is null || hostStyles.Count <= 0)
			{
				return None;
			}
		}

		// Example: host {ClauseText→Body} and region {ClauseText→Legal, ClauseItem→List} give
		// {ClauseText→Legal, ClauseItem→List}.
		var styles = new Dictionary<string, string>(host.ClauseStyles ?? None, StringComparer.Ordinal);
		foreach (var (oldId, newId) in place?.ClauseStyles ?? None)
		{
			styles[oldId] = newId;
		}

		return styles;
	}

	public static void CarryStyles(WordprocessingDocument document, Configuration.Template host, IReadOnlyDictionary<string, string> styles)
	{
		if (styles.Count == 0)
		{
			return;
		}

		MainDocumentPart main = document.MainDocumentPart!;
		// Creates a style part when the output document has none, so appended styles have a home.
		Styles targetStyles = main.StyleDefinitionsPart?.Styles
			?? (main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles());

		var present = targetStyles.Elements<Style>().Select(style => style.StyleId?.Value).OfType<string>().ToHashSet(StringComparer.Ordinal);
		using FileStream hostFile = File.OpenRead(host.WordTemplatePath);
		using WordprocessingDocument hostDoc = WordprocessingDocument.Open(hostFile, false, WordFile.Settings);
		// DistinctBy keeps the first style for each id, so ToDictionary cannot throw on duplicate
		// ids.
		var hostStyles = (hostDoc.MainDocumentPart?.StyleDefinitionsPart?.Styles?.Elements<Style>() ?? [])
			.Where(style => style.StyleId?.Value is not null)
			.DistinctBy(style => style.StyleId!.Value!, StringComparer.Ordinal)
			.ToDictionary(style => style.StyleId!.Value!, StringComparer.Ordinal);

		// Walks target ids breadth-first, following BasedOn so each copied style's parent chain is
		// copied too.
		var queue = new Queue<string>(styles.Values);
		while (queue.TryDequeue(out string? id))
		{
			// Add both records the id and skips ids already present, which also stops cycles in
			// BasedOn chains.
			if (!present.Add(id) || !hostStyles.TryGetValue(id, out Style? style))
			{
				continue;
			}

			var stale = (Style)style.CloneNode(true);
			// Numbering is stripped from the copy only, so the host's numbering references are not
			// carried over.
			stale.StyleParagraphProperties?.NumberingProperties?.Remove();
			targetStyles.Append(stale);
			string? basedOn = style.BasedOn?.Val?.Value;
			if (basedOn is not null)
			{
				queue.Enqueue(basedOn);
			}
		}
	}

	public static void Apply(OpenXmlElement placed, IReadOnlyDictionary<string, string> styles, WordprocessingDocument document)
	{
		// ToList captures the original style ids before remapping, and the lettering pass tests
		// those original ids.
		var paragraphs = placed.Descendants<Paragraph>()
			.Select(paragraph => (paragraph, styleId: paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value))
			.ToList();
		foreach ((Paragraph paragraph, string? styleId) in paragraphs)
		{
			if (styleId is not null && styles.TryGetValue(styleId, out string? remapped))
			{
				paragraph.ParagraphProperties!.ParagraphStyleId!.Val = remapped;
			}
		}

		// A remapped or numbered item style supplies its own markers, so no letters are added.
		if (styles.ContainsKey(ItemStyle) || WordNumbering.Of(document).IsNumberedStyle(ItemStyle))
		{
			return;
		}

		var letter = 0;
		foreach ((Paragraph paragraph, string? styleId) in paragraphs)
		{
			// Any non-item paragraph restarts lettering, so each run of consecutive items begins
			// at (a).
			if (styleId != ItemStyle)
			{
				letter = 0;
				continue;
			}

			// Three consecutive items get (a), (b), (c). The 27th item wraps back to (a) because
			// the index is taken modulo 26.
			var marker = new Run(new Text($"({(char)('a' + letter++ % 26)}) ") { Space = SpaceProcessingModeValues.Preserve });
			if (paragraph.ParagraphProperties is { } properties)
			{
				// Inserting after the properties keeps them as the paragraph's first child.
				properties.InsertAfterSelf(marker);
			}
			else
			{
				paragraph.PrependChild(marker);
			}
		}
	}
}
