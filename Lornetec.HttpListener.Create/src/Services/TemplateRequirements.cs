using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The processing requirements a docx carries in its markup: a page setup of
/// its own, or a table of contents.
/// </summary>
public static partial class TemplateRequirements
{
  public const string Numbering = "numbering";
  public const string PageSetup = "pageSetup";
  public const string Toc = "toc";

  /// <summary>Known requirements, in a fixed order.</summary>
  public static readonly IReadOnlyList<string> Known = [Numbering, PageSetup, Toc];

  /// <summary>The standard sheet sizes in twips, matched in either orientation.</summary>
  private static readonly (int W, int H)[] Sheets =
  {
    (11906, 16838),  // A4
    (12240, 15840),  // US Letter
    (12240, 20160),  // US Legal
    (16838, 23811)   // A3
  };

  /// <summary>Three points of slack for the rounding between sheet sizes.</summary>
  private const int Tolerance = 60;

  /// <summary>A field instruction that opens with TOC.</summary>
  [GeneratedRegex(@"^\s*TOC\b", RegexOptions.IgnoreCase)]
  private static partial Regex TocField();

  /// <summary>
  /// The requirements of an already-open document, in <see cref="Known"/> order.
  /// </summary>
  public static IReadOnlyList<string> Of(WordprocessingDocument document)
  {
    var found = new HashSet<string>(StringComparer.Ordinal);

    if (document.MainDocumentPart?.Document?.Body is not { } body) return Array.Empty<string>();
    if (NeedsPageSetup(body, document.MainDocumentPart)) found.Add(PageSetup);

    if (TemplateSlots.Stories(document).Any(story => Instructions(story).Any(IsToc)))
      found.Add(Toc);

    // Filtering Known keeps the result in Known order, whatever order the checks ran in.
    return [.. Known.Where(found.Contains)];
  }

  /// <summary>The requirements of a document's bytes; empty when they cannot be read.</summary>
  public static IReadOnlyList<string> Of(byte[] docx)
  {
    try
    {
      using var document = WordprocessingDocument.Open(new MemoryStream(docx, writable: false), false, WordFile.Settings);
      return Of(document);
    }
    catch (Exception unreadable) when (unreadable is IOException || WordFile.Unreadable(unreadable))
    {
      // Unreadable bytes give the same empty list as a document with no requirements.
      return Array.Empty<string>();
    }
  }

  public static IReadOnlyList<string> OfFile(string path)
  {
    try
    {
      using var document = WordprocessingDocument.Open(path, false, WordFile.Settings);
      return Of(document);
    }
    catch (Exception unreadable) when (unreadable is IOException or UnauthorizedAccessException || WordFile.Unreadable(unreadable))
    {
      return Array.Empty<string>();
    }
  }

  /// <summary>
  /// The requirements the owner declares that the file does not carry, in
  /// <see cref="Known"/> order.
  /// </summary>
  public static IReadOnlyList<string> Added(IEnumerable<string>? owner, IReadOnlyCollection<string> file)
  {
    return [.. Known.Where(
      name => owner?.Contains(name, StringComparer.Ordinal) == true &&
              !file.Contains(name))];
  }

  /// <summary>
  /// True when a section has a sheet of no standard size, restarts its page
  /// numbers, or refers to an even-page header or footer while even and odd
  /// headers are on.
  /// </summary>
  private static bool NeedsPageSetup(W.Body body, MainDocumentPart? main)
  {
    var sections = body.Descendants<W.SectionProperties>().ToList();
    if (sections.Any(section => section.GetFirstChild<W.PageSize>() is { Width: { } w, Height: { } h } &&
                                !IsSheet((int)w.Value, (int)h.Value)))
    {
      return true;
    }

    // Any explicit start counts as a restart, even a start of 1.
    if (sections.Any(section => section.GetFirstChild<W.PageNumberType>()?.Start is not null))
    {
      return true;
    }

    // An EvenAndOddHeaders element with no val means on, hence the default of true.
    if (main?.DocumentSettingsPart?.Settings?.GetFirstChild<W.EvenAndOddHeaders>() is { } evenAndOdd &&
        (evenAndOdd.Val?.Value ?? true))
    {
      // With even and odd headers on, only a section that refers to an even header or footer needs
      // setup. Otherwise the answer is false.
      return sections.Any(section => section.Elements<W.HeaderReference>().Any(
          reference => reference.Type?.Value == W.HeaderFooterValues.Even) ||
        section.Elements<W.FooterReference>().Any(
          reference => reference.Type?.Value == W.HeaderFooterValues.Even));
    }

    return false;
  }

  private static bool IsSheet(int width, int height)
  {
    // Sorting the sides ignores orientation: a landscape 16838 by 11906 becomes 11906 by 16838 and
    // matches A4.
    var (shorter, longer) = width > height ? (height, width) : (width, height);
    // Each side may be off by 60 twips, which is 3 points at 20 twips a point. A width of 12200
    // still matches Letter's 12240.
    return Sheets.Any(sheet => Math.Abs(sheet.W - shorter) <= Tolerance &&
                               Math.Abs(sheet.H - longer) <= Tolerance);
  }

  /// <summary>
  /// Only an instruction that begins with TOC as a whole word matches, in any case. TOCHEADING does
  /// not match.
  /// </summary>
  private static bool IsToc(string instruction) => TocField().IsMatch(instruction);

  /// <summary>
  /// Every field instruction in one story: the simple fields, and the ones
  /// Word writes as characters -- a begin mark, the code, a separate mark, the
  /// result, an end mark. Each field collects only its own code, so a nested
  /// field's instruction is read once and never as part of its parent's.
  /// </summary>
  private static IEnumerable<string> Instructions(OpenXmlElement story)
  {
    foreach (var simple in story.Descendants<W.SimpleField>())
    {
      if (simple.Instruction?.Value is { } instruction) yield return instruction;
    }
    // One entry per open field: a builder while its code is read, then null once its separate mark
    // is passed. Code in the result is dropped this way, and the end mark still has an entry to
    // pop.
    var open = new Stack<StringBuilder?>();
    foreach (var element in story.Descendants())
    {
      switch (element)
      {
        case W.FieldChar { FieldCharType.Value: { } type }:
          if (type == W.FieldCharValues.Begin) open.Push(new StringBuilder());
          else if (type == W.FieldCharValues.Separate && open.Count > 0)
          {
            if (open.Pop() is { } code) yield return code.ToString();
            open.Push(null);
          }
          else if (type == W.FieldCharValues.End && open.Count > 0)
          {
            // A field with no separate mark yields its code here. After a separate mark the pop
            // finds null and yields nothing, so no code is yielded twice.
            if (open.Pop() is { } code) yield return code.ToString();
          }
          break;
        case W.FieldCode code when open.Count > 0:
          open.Peek()?.Append(code.Text);
          break;
      }
    }
  }
}
