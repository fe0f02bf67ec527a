using Lornetec.HttpListener.Create.Configuration;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Turning a library clause into the content to place (SDTs, tags, pasting, styles).
///
/// The clause file is only ever read. Each placement opens it, clones its body
/// blocks and gives every cloned SDT a fresh id, because SDT ids must be unique
/// within a document. The named styles the blocks use are copied into the target
/// when the target lacks them, so the content keeps its own look.
/// </summary>
public static class ClauseBlocks
{
	/// <summary>
	/// A library clause as content for a document: its body blocks wrapped in a rich-text
	/// SDT. Nests inside an enclosing clause's block SDT the same as a plain block, since a
	/// block SDT is just a block element to its container.
	/// </summary>
	public static SdtBlock Place(WordprocessingDocument target, Configuration.Template clause, Func<int> nextSdtId) =>
		new(
			new SdtProperties(
				new SdtAlias { Val = clause.Name },
				new Tag { Val = ClauseTag.Of(clause.Id, clause.Version) },
				new SdtId { Val = nextSdtId() }),
			new SdtContentBlock(Lay(target, clause, nextSdtId)));

	/// <summary>
	/// A clause's own blocks, cloned from its file with every SDT taking a fresh id
	/// and the styles they use carried over into <paramref name="target"/>.
	/// </summary>
	public static IReadOnlyList<OpenXmlElement> Lay(
		WordprocessingDocument target, Configuration.Template clause, Func<int> nextSdtId)
	{
		using WordprocessingDocument document = WordprocessingDocument.Open(
			clause.WordTemplatePath, isEditable: false, WordFile.Settings);

		// Deep clones, because the clause file is disposed when this method returns and is never
		// written to, so the returned blocks must stand on their own.
		List<OpenXmlElement> blocks = Body(document)
			.Select(block => block.CloneNode(true)).ToList();

		foreach (OpenXmlElement block in blocks)
		{
			// Every SDT at any depth takes the next id from the caller's counter, so repeated
			// placements of one clause never share ids.
			foreach (SdtId sdt in new[] { block }.Concat(block.Descendants()).OfType<SdtId>())
				sdt.Val = nextSdtId();
			DocumentAssembly.Fresh(block);
		}

		// Runs before the clause file is disposed, since it reads that file's stylesheet.
		CopyMissingStyles(target, document, blocks);
		return blocks;
	}

	/// <summary>
	/// The clause's body blocks, leaving out its section properties; empty when the
	/// file has no body.
	/// </summary>
	public static IEnumerable<OpenXmlElement> Body(WordprocessingDocument clause) =>
		clause.MainDocumentPart?.Document?.Body?.ChildElements
			.Where(element => element is not SectionProperties) ?? [];

	/// <summary>
	/// Copies the named paragraph, run and table styles the placed blocks use into the
	/// target's stylesheet when it lacks them, followed by the styles each copied
	/// <see href="https://learn.microsoft.com/en-us/dotnet/api/documentformat.openxml.wordprocessing.style">Style</see>
	/// is based on, linked to or followed by. Styles the target already has are left
	/// alone. The target's stylesheet part is created if it has none.
	/// </summary>
	private static void CopyMissingStyles(
		WordprocessingDocument target, WordprocessingDocument source, IReadOnlyList<OpenXmlElement> placed)
	{
		List<OpenXmlElement> blocks = placed
			.SelectMany(block => new[] { block }.Concat(block.Descendants())).ToList();

		HashSet<string> used = blocks.OfType<ParagraphStyleId>()
			.Select(style => style.Val?.Value)
			.Concat(blocks.OfType<RunStyle>().Select(style => style.Val?.Value))
			.Concat(blocks.OfType<TableStyle>().Select(style => style.Val?.Value))
			.OfType<string>()
			.ToHashSet(StringComparer.Ordinal);

		// With no style used or no source stylesheet, the target is left as it was and gets no
		// stylesheet part.
		if (used.Count == 0 ||
			source.MainDocumentPart?.StyleDefinitionsPart?.Styles is not { } sourceStyles)
		{
			return;
		}

		StyleDefinitionsPart targetPart =
			target.MainDocumentPart!.StyleDefinitionsPart ??
				target.MainDocumentPart.AddNewPart<StyleDefinitionsPart>();
		Styles targetStyles = targetPart.Styles ??= new Styles();

		HashSet<string> present = targetStyles.Elements<Style>()
			.Select(style => style.StyleId?.Value)
			.OfType<string>()
			.ToHashSet(StringComparer.Ordinal);
		Queue<string> pending = new(used);

		while (pending.TryDequeue(out string? id))
		{
			// This also ends chains that loop back, since each copied id is marked present before
			// its relatives are queued.
			if (present.Contains(id))
				continue;

			Style? style = sourceStyles.Elements<Style>().FirstOrDefault(style => style.StyleId?.Value == id);
			// A style the clause file doesn't define is skipped, and the blocks keep referring to
			// it.
			if (style is null)
				continue;

			Style copy = (Style)style.CloneNode(true);

			// A heading keeping its list numbering isn't something the clause says —
			// the insertion point decides that.
			foreach (NumberingProperties numbering in copy.Descendants<NumberingProperties>().ToList())
				numbering.Remove();

			targetStyles.Append(copy);
			present.Add(id);

			// Relatives are queued even when already present, and the check on dequeue drops them.
			foreach (string based in new[]
				{
					copy.BasedOn?.Val?.Value,
					copy.LinkedStyle?.Val?.Value,
					copy.NextParagraphStyle?.Val?.Value,
				}.OfType<string>())
			{
				pending.Enqueue(based);
			}
		}
		// Writes the changed stylesheet back to its part.
		targetStyles.Save();
	}
}
