using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The {field} marker rule, in one place. Any brace-wrapped lower-camel identifier names a field
/// slot, so a prose or table cell may carry several slots.
/// </summary>
public static partial class BlockTerms
{
	/// <summary>
	/// A field id must start with a lowercase letter and hold only ASCII letters and digits, so
	/// "{Total}" and "{due_date}" are not fields. Group 1 is the id without its braces.
	/// </summary>
	[GeneratedRegex(@"\{([a-z][A-Za-z0-9]*)\}")]
	public static partial Regex FieldPattern();

	/// <summary>The field ids in a string, in order; a repeated field repeats in the list.</summary>
	public static IEnumerable<string> Fields(string words) =>
		FieldPattern().Matches(words).Select(match => match.Groups[1].Value);

	/// <summary>The generic slot of a field -- the one carrying text rather than a structure.</summary>
	public static string? SlotFor(Template template, string fieldId) =>
		template.Slots.FirstOrDefault(slot => slot.Value.Field == fieldId
			// A per-case variant or a per-print repeat also names the field, but the generic
			// slot is the one that carries the field's plain text.
			&& slot.Value.Case is null && slot.Value.Prints is null).Key;
}

/// <summary>One slot's rendered content, as it left the renderer.</summary>
public sealed class RenderedSlot
{
	public required string SlotId { get; init; }
	/// <summary>
	/// Several slots can name one field, as per-case variants and per-print repeats do, so a slot's
	/// id and its field's id are kept apart.
	/// </summary>
	public required string FieldId { get; init; }
	/// <summary>The text, one string per paragraph.</summary>
	public required IReadOnlyList<string> Lines { get; init; }
	/// <summary>The lines joined with the in-paragraph break.</summary>
	public string Text => string.Join('\u000B', Lines);
	/// <summary>The rendered region of the slot, when there is one.</summary>
	public string? Region { get; init; }
}

/// <summary>A run's output: the document, and what the renderer measured while making it.</summary>
public sealed class GeneratedDocument
{
	/// <summary>
	/// The finished file bytes. DocumentPartXml holds just the edited XML part.
	/// </summary>
	public required byte[] Docx { get; init; }
	public required IReadOnlyList<RenderedSlot> Slots { get; init; }
	/// <summary>The document part as only the pipeline's edits shaped it.</summary>
	public required string DocumentPartXml { get; init; }
	/// <summary>The run's laid regions.</summary>
	public LaidRegions Assembly { get; init; } = LaidRegions.Empty;
	/// <summary>What the run did about the header slots; "none" by default.</summary>
	public string HeaderSlots { get; init; } = "none";
}
