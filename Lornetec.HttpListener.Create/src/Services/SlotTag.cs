using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The tag of a slot's content control: <c>dc:{templateId}:{slotId}</c>.
/// </summary>
public static class SlotTag
{
  public const string Prefix = "dc:";

  /// <summary>The protocol's tag for one slot of one template.</summary>
  public static string Of(string templateId, string slotId) => $"{Prefix}{templateId}:{slotId}";

  /// <summary>
  /// A tag's template and slot, or <c>null</c> for a foreign one. The slot id
  /// is everything after the first colon that follows the prefix, so it may
  /// itself contain colons.
  /// </summary>
  public static (string Template, string Slot)? Parse(string? tag)
  {
    // The prefix is matched case-sensitively, so a tag starting with DC: counts as foreign.
    if (tag is null || !tag.StartsWith(Prefix, StringComparison.Ordinal)) return null;
    var rest = tag[Prefix.Length..];
    var cut = rest.IndexOf(':', StringComparison.Ordinal);
    // Both parts must be non-empty. dc:t1:a:b gives (t1, a:b), while dc::a, dc:t1: and dc:t1 give
    // null.
    return cut > 0 && cut < rest.Length - 1 ? (rest[..cut], rest[(cut + 1)..]) : null;
  }
}

/// <summary>One slot as found in a document: its full tag, and where it lives.</summary>
public sealed class FoundSlot
{
  public required string TemplateId { get; init; }
  public required string SlotId { get; init; }

  /// <summary>The id of the slot's <c>w:sdt</c> content control.</summary>
  public int WordId { get; init; }

  public string Text { get; init; } = string.Empty;
}

/// <summary>
/// The slots a form declares compared with the slots its file embeds; the
/// file is publishable only when they agree.
/// </summary>
public sealed class SlotReconciliation
{
  /// <summary>Declared by the form, not embedded in the file: add the content control.</summary>
  public required IReadOnlyList<string> SlotsNotInWordTemplate { get; init; }

  /// <summary>Embedded in the file, not declared by the form: declare it, or remove the control.</summary>
  public required IReadOnlyList<string> SlotsNotInForm { get; init; }

  /// <summary>Embedded more than once.</summary>
  public required IReadOnlyList<string> DuplicateSlots { get; init; }

  /// <summary>Embedded from another template.</summary>
  public required IReadOnlyList<string> ForeignSlots { get; init; }

  /// <summary>Fields printed nowhere.</summary>
  public required IReadOnlyList<string> FieldsWithoutSlots { get; init; }

  /// <summary>True when the file is fillable as declared, and safe to publish.</summary>
  public bool Publishable =>
    SlotsNotInWordTemplate.Count == 0 && SlotsNotInForm.Count == 0 &&
    DuplicateSlots.Count == 0 && ForeignSlots.Count == 0 && FieldsWithoutSlots.Count == 0;

  /// <summary>
  /// Only non-empty groups are joined, so a publishable reconciliation prints as an empty string.
  /// </summary>
  public override string ToString() => string.Join("; ", new[]
  {
    Named("slots not in the Word template", SlotsNotInWordTemplate),
    Named("slots the form does not declare", SlotsNotInForm),
    Named("slots tagged twice", DuplicateSlots),
    Named("slots of another template", ForeignSlots),
    Named("fields printed nowhere", FieldsWithoutSlots)
  }.Where(part => part.Length > 0));

  /// <summary>
  /// An empty list gives an empty string, which ToString then drops.
  /// </summary>
  private static string Named(string what, IReadOnlyList<string> ids) =>
    ids.Count == 0 ? string.Empty : $"{what}: {string.Join(", ", ids)}";
}
