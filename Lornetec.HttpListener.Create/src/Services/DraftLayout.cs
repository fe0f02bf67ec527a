/*
 * Lays a Word document out and returns SVG pages, boxes for marked content, and optionally a
 * character-by-character view of each paragraph mapped back to its source text. Of stamps every
 * paragraph with a sequential hex ID, accepts tracked changes, and indexes content controls, typed
 * text and bookmarks, all before layout. It then groups the laid paragraph frames by ID and turns
 * each mark, phrase and left-out anchor into page boxes. Only the first few pages are painted at
 * once. The page frames are kept in a small most-recently-used list under a fresh layout ID, so
 * PaintPages can paint later pages on request. The async entry points wait on the shared
 * DocxLayoutGate semaphore and run the work on the thread pool.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Lornetec.Docx.Layout;
using Lornetec.Docx.Layout.Engine;
using Lornetec.Docx.Layout.Fonts;
using Lornetec.Docx.Rendering.Html;
using Lornetec.Docx.Rendering.Painting;
using Lornetec.HttpListener.Create.Configuration;

using W = DocumentFormat.OpenXml.Wordprocessing;
using LaidFrame = (int PageNumber, Lornetec.Docx.Layout.Engine.ParagraphFrame Paragraph);

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Lays a draft out once, returning everything the preview reads: the pages as SVG, the flat
/// word-by-word layout and the marks with their boxes.
/// </summary>
public static class DraftLayout
{
    /// <summary>
    /// Of paints this many leading pages to SVG. Later pages carry an empty SVG string until
    /// PaintPages is called with the returned LayoutId.
    /// </summary>
    public const int PaintedUpFront = 6;

    /// <summary>
    /// Builds a one-paragraph document in memory and lays it out through OfAsync, blocking the
    /// caller until that finishes. It goes through the same gate, stamping, layout and painting
    /// path as a real request.
    /// </summary>
    public static void WarmUp()
    {
        using var docx = new MemoryStream();
        // The document is disposed before ToArray so the package has been written into the stream
        // first.
        using (var document = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            document.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(
                new DocumentFormat.OpenXml.Wordprocessing.Body(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                    new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text("Lornetec Create")))));

        OfAsync(docx.ToArray(), CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Upper bound on the layouts held in Kept. Once a layout is pushed out, Painting returns false
    /// for its ID and PaintPages returns null.
    /// </summary>
    private const int LayoutsKept = 8;

    /// <summary>
    /// One pipeline instance serves every call. The async entry points take One before using it.
    /// </summary>
    private static readonly LayoutPipeline Pipeline = new(null, null, SystemFontEnvironment.Shared);

    internal static readonly LayoutOptions Options = new() { FieldUpdates = FieldUpdateMode.StaleFields };

    /// <summary>
    /// Of lays out with these options and reads result.SourceMap, which Lay uses to map laid
    /// characters back to paragraph offsets.
    /// </summary>
    private static readonly LayoutOptions PageOptions = Options with { RecordSources = true };

    /// <summary>
    /// Ordered most recently used first. Keep inserts at the front and trims from the back, and
    /// KeptPages moves a hit to the front.
    /// </summary>
    private static readonly LinkedList<(string LayoutId, IReadOnlyList<PageFrame> Pages)> Kept = new();

    /// <summary>
    /// Guards every read and change of Kept, since PaintPages can run beside Of.
    /// </summary>
    private static readonly Lock KeptLock = new();

    private static SemaphoreSlim One => DocxLayoutGate.One;

    /// <summary>
    /// Maps each anchor's bookmark name to a description and a side; Of takes this dictionary as
    /// leftOut and matches it against bookmark names. The description joins with ", " every region
    /// in assembly.Runs whose value equals the anchor's run. It falls back to the humanised run
    /// name when no region matches. ToDictionary throws if two anchors share a bookmark name.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Description, string Side)> LeftOutOf(LaidRegions assembly, Template? template) =>
        assembly.Anchors.ToDictionary(
            anchor => anchor.Value.Bookmark,
            anchor =>
            {
                // Only the first part of the split key is used to find the run's regions.
                var (run, _) = LogicPath.Split(anchor.Key);
                var descriptions = assembly.Runs
                    .Where(region => region.Value == run)
                    .Select(region => template?.Regions.GetValueOrDefault(region.Key)?.Description ?? TemplateVersions.Humanised(region.Key))
                    .DefaultIfEmpty(TemplateVersions.Humanised(run));
                // The side passes through as given. Edge treats "after" as the paragraph's bottom
                // edge and any other value as its top edge.
                return (string.Join(", ", descriptions), anchor.Value.Side);
            },
            StringComparer.Ordinal);

    /// <summary>
    /// The first 16 lowercase hex digits of the SHA-256 hash, so identical bytes always give the
    /// same value. Of applies it to the caller's bytes, not the stamped copy.
    /// </summary>
    public static string SourceOf(byte[] docx) =>
        Convert.ToHexStringLower(SHA256.HashData(docx))[..16];

    /// <summary>
    /// Waits on the gate before the try, so a wait cancelled before the slot is taken never
    /// releases a slot it did not hold. The finally releases it after success, failure or
    /// cancellation of the layout.
    /// </summary>
    public static async Task<DraftLayoutResult> OfAsync(byte[] docx, CancellationToken cancellationToken, bool words = false,
        IReadOnlyList<string>? phrases = null, IReadOnlyDictionary<string, (string Description, string Side)>? leftOut = null)
    {
        await One.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => Of(docx, cancellationToken, words, phrases, leftOut), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            One.Release();
        }
    }

    public static DraftLayoutResult Of(byte[] docx, CancellationToken cancellationToken, bool words = false,
        IReadOnlyList<string>? phrases = null, IReadOnlyDictionary<string, (string Description, string Side)>? leftOut = null)
    {
        var clock = Stopwatch.StartNew();
        // Stamp renumbers paragraph IDs on a copy and indexes that copy in the same pass.
        var (stamped, index) = Stamp(docx, leftOut);
        // When tracked changes were accepted, the first index describes text from before
        // acceptance. It is rebuilt from the accepted bytes, and the word-by-word output is
        // switched off.
        stamped = TrackedChanges.Accepted(stamped, out var trackedChanges);
        words &= !trackedChanges;
        if (trackedChanges)
            index = IndexOf(stamped, leftOut);

        var (marks, typed, texts, anchors) = index;
        // Millisecond checkpoints; the trace line below reports the difference between each pair.
        var stamping = clock.ElapsedMilliseconds;

        var result = Pipeline.Layout(new MemoryStream(stamped, false), PageOptions, cancellationToken);
        var laying = clock.ElapsedMilliseconds;

        var pages = new List<LaidPage>();
        // Each paragraph ID maps to every frame it was laid in, in page order. A paragraph split
        // over two pages, or a header paragraph repeated on every page, therefore has several
        // entries.
        var frames = new Dictionary<string, List<LaidFrame>>(StringComparer.Ordinal);
        foreach (var page in result.Pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var frame in Paragraphs(page))
            {
                var paraId = frame.Paragraph.ParaId;
                // A frame's own ID comes first, followed by any merged IDs. Every one of these IDs
                // points at the same frame.
                foreach (var id in paraId is null ? frame.Paragraph.MergedParaIds : frame.Paragraph.MergedParaIds.Prepend(paraId))
                {
                    if (!frames.TryGetValue(id, out var laid))
                        frames[id] = laid = [];
                    laid.Add((page.PageNumber, frame));
                }
            }
            // Counts pages as they are added, so the first PaintedUpFront pages of the result are
            // painted whatever their page numbers are.
            pages.Add(pages.Count < PaintedUpFront ? Painted(page) : Unpainted(page));
        }
        var painting = clock.ElapsedMilliseconds;

        // One geometry object serves every box calculation in this call and is disposed when Of
        // returns.
        using var geometry = new RunGeometry(null);
        var layings = new Dictionary<string, List<Laying>>(StringComparer.Ordinal);
        // Counts how many occurrences of a word string in a frame earlier marks have already
        // claimed. For example, two slots that both read "Buyer" in one paragraph land on the
        // first and second occurrence, not both on the first.
        var taken = new Dictionary<(ParagraphFrame, string), int>();

        // Memoised per paragraph ID. Copies decides whether the frames form one laying or several.
        // The callback returns the source character at an offset, or null when the offset lies
        // outside that paragraph's text.
        List<Laying> LayingsOf(string paraId)
        {
            if (layings.TryGetValue(paraId, out var found))
                return found;
            return layings[paraId] = Copies(frames.GetValueOrDefault(paraId) ?? [])
                .Select(copy => Lay(copy, result.SourceMap, geometry, (source, at) =>
                    texts.GetValueOrDefault(source) is { } text && at < text.Length ? text[at] : null))
                .ToList();
        }

        // Block marks, which have no words, get one band per page. Inline marks first try exact
        // source offsets. They fall back to a text search when there are no offsets or none of
        // them was laid.
        LaidMark MarkToLaid(Mark mark)
        {
            var boxes = mark.Words is null
                ? Bands(mark.ParaIds, frames)
                : (mark.Offsets is null ? null : PositionBoxes(mark.ParaIds[0], mark.Offsets, LayingsOf))
                  ?? WordBoxes(mark.ParaIds, mark.Words, frames, taken, geometry);
            return new LaidMark(mark.Kind, mark.Id, mark.Item, boxes, mark.Words);
        }

        // Order is content-control marks, then phrases, then left-out anchors, and any mark with
        // no boxes is dropped. Phrases shorter than two characters after trimming are skipped, and
        // exact duplicates are removed before trimming. The mark keeps the untrimmed phrase as its
        // ID: " ab " is searched as "ab" but reported as " ab ".
        var laidMarks = marks.Select(MarkToLaid)
            .Concat((phrases ?? [])
                .Where(phrase => phrase.Trim().Length > 1)
                .Distinct(StringComparer.Ordinal)
                .Select(phrase => new LaidMark("phrase", phrase, null, PhraseBoxes(phrase.Trim(), frames, geometry), null)))
            .Concat(anchors.Select(anchor => new LaidMark("leftOut", anchor.Description, null, Edge(anchor.ParaId, anchor.Side, frames), null)))
            .Where(mark => mark.Boxes.Count > 0)
            .ToList();

        // Index is the stamping order, so this puts paragraphs back into document order.
        var paragraphs = words
            ? frames.Select(pair => Words(pair.Key, typed, LayingsOf(pair.Key))).OrderBy(paragraph => paragraph.Index).ToList()
            : null;

        Trace.WriteLine($"DraftLayout: {pages.Count} pages, {laidMarks.Count} of {marks.Count} marks laid; stamp {stamping} ms, layout {laying - stamping} ms, paint {painting - laying} ms, boxes {clock.ElapsedMilliseconds - painting} ms");
        // Total counts every laid page, including the unpainted ones, and LayoutId is the key for
        // painting them later.
        return new DraftLayoutResult(pages, HtmlRenderer.SvgLayerCss, laidMarks, SourceOf(docx), paragraphs)
        {
            Total = result.Pages.Count,
            TrackedChanges = trackedChanges,
            LayoutId = Keep(result.Pages),
        };
    }

    /// <summary>
    /// Passes "p" plus the page number and a dash to the renderer as a prefix, for example "p3-"
    /// for page 3.
    /// </summary>
    private static LaidPage Painted(PageFrame page) =>
        new(page.PageNumber, Round(page.Bounds.Width), Round(page.Bounds.Height), HtmlRenderer.RenderPageSvg(page, $"p{page.PageNumber}-"));

    /// <summary>
    /// Keeps the page's size so the preview can reserve space before the SVG arrives.
    /// </summary>
    private static LaidPage Unpainted(PageFrame page) =>
        new(page.PageNumber, Round(page.Bounds.Width), Round(page.Bounds.Height), "");

    private static string Keep(IReadOnlyList<PageFrame> pages)
    {
        // Format "N" gives 32 hex digits with no hyphens.
        var layoutId = Guid.NewGuid().ToString("N");
        lock (KeptLock)
        {
            Kept.AddFirst((layoutId, pages));
            while (Kept.Count > LayoutsKept)
                Kept.RemoveLast();
        }
        return layoutId;
    }

    /// <summary>
    /// Linear search of at most LayoutsKept entries. A hit moves to the front, so reading a layout
    /// protects it from eviction. It returns null for an unknown or evicted ID.
    /// </summary>
    private static IReadOnlyList<PageFrame>? KeptPages(string layoutId)
    {
        lock (KeptLock)
        {
            for (var node = Kept.First; node is not null; node = node.Next)
            {
                if (node.Value.LayoutId == layoutId)
                {
                    Kept.Remove(node);
                    Kept.AddFirst(node);
                    return node.Value.Pages;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Also refreshes the layout's place in Kept, because it goes through KeptPages.
    /// </summary>
    public static bool Painting(string layoutId) => KeptPages(layoutId) is not null;

    /// <summary>
    /// from is 1-based, and values below 1 count as 1. count is clamped to the range 0 to 20, so
    /// from 5 with count 50 returns pages 5 to 24. A start past the end gives an empty list. It
    /// takes no gate itself, unlike PaintPagesAsync.
    /// </summary>
    public static IReadOnlyList<LaidPage>? PaintPages(string layoutId, int from, int count)
    {
        var pages = KeptPages(layoutId);
        if (pages is null)
            return null;
        return [.. pages.Skip(Math.Max(from, 1) - 1).Take(Math.Clamp(count, 0, 20)).Select(Painted)];
    }

    public static async Task<IReadOnlyList<LaidPage>?> PaintPagesAsync(string layoutId, int from, int count, CancellationToken cancellationToken)
    {
        await One.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => PaintPages(layoutId, from, count), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            One.Release();
        }
    }

    /// <summary>
    /// For each laid line, collects the characters whose source is this paragraph and whose offset
    /// is in the set, and makes one box per line that has any. X and width span the leftmost left
    /// edge to the rightmost right edge; Y and height come from the line. It returns null, not an
    /// empty list, so the caller falls back to WordBoxes.
    /// </summary>
    private static List<MarkBox>? PositionBoxes(string paraId, IReadOnlySet<int> offsets, Func<string, List<Laying>> layingsOf)
    {
        var boxes = layingsOf(paraId)
            .SelectMany(laying => laying.Lines)
            .Select(line => (line.PageNumber, line.Line, Characters: line.Characters
                .Where(character => character.Source == paraId && offsets.Contains(character.SourceAt))
                .ToList()))
            .Where(line => line.Characters.Count > 0)
            .Select(line => new MarkBox(
                line.PageNumber,
                line.Characters.Min(character => character.Left),
                Round(line.Line.Bounds.Y),
                Round(line.Characters.Max(character => character.Right) - line.Characters.Min(character => character.Left)),
                Round(line.Line.Bounds.Height)))
            .ToList();
        return boxes.Count > 0 ? boxes : null;
    }

    /// <summary>
    /// Several frames that are each a whole paragraph, both first and final fragment, count as
    /// separate copies, such as a header laid on every page. Otherwise the frames are fragments of
    /// one paragraph split across pages and are laid as a single sequence.
    /// </summary>
    private static List<IReadOnlyList<LaidFrame>> Copies(List<LaidFrame> laid)
    {
        if (laid.Count <= 1 || !laid.All(each => each.Paragraph.IsFirstFragment && each.Paragraph.IsFinalFragment))
            return [laid];
        return laid.Select(IReadOnlyList<LaidFrame> (each) => [each]).ToList();
    }

    /// <summary>
    /// Works on an expandable copy so the package can be edited and saved without touching the
    /// caller's array. IDs are 1-based, eight hex digits: the 26th paragraph gets "0000001A". Any
    /// existing IDs are overwritten. The index is read from the open document, which already holds
    /// the new IDs. ToArray runs after disposal, so the saved edits are included.
    /// </summary>
    private static (byte[] Stamped, FileIndex Index) Stamp(byte[] docx, IReadOnlyDictionary<string, (string Description, string Side)>? leftOut)
    {
        using var copy = new MemoryStream();
        copy.Write(docx);
        FileIndex changed;

        using (var document = WordprocessingDocument.Open(copy, true))
        {
            var index = 1;
            // The paragraphs are materialised before any ID is changed.
            foreach (var paragraph in TemplateSlots.Paragraphs(document).ToList())
            {
                var number = index++;
                paragraph.ParagraphId = new HexBinaryValue(number.ToString("X8", CultureInfo.InvariantCulture));
            }

            changed = IndexOf(document, leftOut);
        }

        return (copy.ToArray(), changed);
    }

    private static FileIndex IndexOf(byte[] stamped, IReadOnlyDictionary<string, (string Description, string Side)>? leftOut)
    {
        using var copy = new MemoryStream(stamped, false);
        using var document = WordprocessingDocument.Open(copy, false);
        return IndexOf(document, leftOut);
    }

    /// <summary>
    /// Collects, per stamped paragraph, its source text and its typed-offset map. It also collects
    /// anchors from bookmarks named in leftOut, and a mark for each tagged content control in every
    /// story, nested controls included.
    /// </summary>
    private static FileIndex IndexOf(WordprocessingDocument document, IReadOnlyDictionary<string, (string Description, string Side)>? leftOut)
    {
        var marks = new List<Mark>();
        var typed = new Dictionary<string, int[]>(StringComparer.Ordinal);
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        var anchors = new List<(string Description, string Side, string ParaId)>();

        var ineligible = TemplateSlots.Stories(document)
            .SelectMany(ParagraphRuns.InsideFields)
            .ToHashSet();

        foreach (var paragraph in TemplateSlots.Paragraphs(document))
        {
            if (paragraph.ParagraphId?.Value is { } paraId)
            {
                texts[paraId] = ParagraphSourceText.Of(paragraph);
                // Paragraphs inside fields get an empty map, so Words finds no typed spans in
                // them.
                typed[paraId] = ineligible.Contains(paragraph) ? [] : TypedAt(paragraph, texts[paraId].Length);
                // Each matching bookmark adds its own anchor, so two matching bookmarks in one
                // paragraph give two anchors.
                if (leftOut is not null)
                    foreach (var bookmark in paragraph
                                 .Descendants<W.BookmarkStart>())
                        if (bookmark.Name?.Value is { } name && leftOut.TryGetValue(name, out var anchor))
                            anchors.Add((anchor.Description, anchor.Side, paraId));
            }
        }

        foreach (var control in TemplateSlots.Stories(document).SelectMany(story => story.Descendants<W.SdtElement>()))
            if (MarkOf(control) is { } mark)
                marks.Add(mark);

        return new(marks, typed, texts, anchors);
    }

    /// <summary>
    /// Returns a zero-height line across the paragraph's width. It sits at the top of the first
    /// frame, or at the bottom of the last frame when side is "after". The result is empty when the
    /// paragraph was not laid.
    /// </summary>
    private static IReadOnlyList<MarkBox> Edge(string paraId, string side, Dictionary<string, List<LaidFrame>> frames)
    {
        var laid = frames.GetValueOrDefault(paraId);
        if (laid is null || laid.Count < 1)
            return [];

        var (page, paragraph) = side == "after" ? laid[^1] : laid[0];
        var bounds = ((BlockFrame)paragraph).Bounds;
        var y = side == "after" ? bounds.Y + bounds.Height : bounds.Y;
        return [new MarkBox(page, Round(bounds.X), Round(y), Round(bounds.Width), 0)];
    }

    /// <summary>
    /// Maps each source-text offset to a position in the concatenated text of the typed runs' text
    /// elements, or to -1. For example, typed texts "ab" at source offset 5 and "c" at offset 9
    /// give 5→0, 6→1 and 9→2. The counter advances even for text elements that have no source
    /// offset.
    /// </summary>
    private static int[] TypedAt(W.Paragraph paragraph, int length)
    {
        var offsets = ParagraphSourceText.Elements(paragraph)
            .ToDictionary(each => each.Item1, each => each.Item2, ReferenceEqualityComparer.Instance);
        var typed = new int[length];
        Array.Fill(typed, -1);
        var at = 0;
        foreach (var text in ParagraphRuns.Typed(paragraph).SelectMany(run => run.Elements<W.Text>()))
        {
            if (offsets.TryGetValue(text, out var offset))
                for (var i = 0; i < text.Text.Length; i++)
                    typed[offset + i] = at + i;
            at += text.Text.Length;
        }
        return typed;
    }

    /// <summary>
    /// Builds per-line characters with edges from the run geometry and sources from the source map.
    /// When boundaries are approximate, the mappings are skipped and every character has a null
    /// source. At the start of a line, spaces the layout dropped at the break are restored on the
    /// previous line as zero-width characters. For example, if the previous character was offset 10
    /// and this one is offset 12 with a space at 11, a space with offset 11 is appended there. last
    /// carries over across lines and fragments.
    /// </summary>
    private static Laying Lay(IReadOnlyList<LaidFrame> fragments, SourceMap map, RunGeometry geometry, Func<string, int, char?> fileCharacter)
    {
        var lines = new List<(int PageNumber, LineFrame Line, List<LaidCharacter> Characters)>();
        (LaidCharacter Character, List<LaidCharacter> Line)? last = null;
        foreach (var (pageNumber, paragraph) in fragments)
        {
            foreach (var line in paragraph.ParagraphLines)
            {
                var characters = new List<LaidCharacter>();
                foreach (var run in line.Runs.Where(run => run.Text.Length > 0))
                {
                    var boundaries = geometry.CharacterBoundaries(run);
                    // Characters with no mapping keep the default null source and offset 0.
                    var sources = new (string? ParaId, int Offset)[run.Text.Length];
                    IReadOnlyList<SourceMapping> mappings = boundaries.IsApproximate ? [] : map.MappingsOf(run);
                    foreach (var mapping in mappings)
                    {
                        if (mapping.SourcePosition.ParaId is not { } paraId)
                            continue;
                        for (var i = 0; i < mapping.Length; i++)
                            sources[mapping.TextStart + i] = (paraId, mapping.SourcePosition.Offset + i);
                    }

                    for (var i = 0; i < run.Text.Length; i++)
                    {
                        var (source, sourceAt) = sources[i];
                        // A gap of zero, or a backwards jump, gives an empty range, and nothing is
                        // added.
                        if (characters.Count == 0 && source is not null && last is { } previous && previous.Character.Source == source
                            && Enumerable.Range(previous.Character.SourceAt + 1, Math.Max(0, sourceAt - previous.Character.SourceAt - 1))
                                .All(gap => fileCharacter(source, gap) == ' '))
                        {
                            for (var gap = previous.Character.SourceAt + 1; gap < sourceAt; gap++)
                                previous.Line.Add(new LaidCharacter(' ', previous.Character.Right, previous.Character.Right, source, gap));
                        }

                        // Character i spans boundaries i to i+1, so the boundary list has one more
                        // entry than the run text.
                        var character = new LaidCharacter(run.Text[i], Round(boundaries.Boundaries[i]), Round(boundaries.Boundaries[i + 1]), source, sourceAt);
                        characters.Add(character);
                        if (source is not null)
                            last = (character, characters);
                    }
                }
                lines.Add((pageNumber, line, characters));
            }
        }
        return new Laying(lines);
    }

    /// <summary>
    /// Flattens a paragraph's layings into one string, with a newline between copies that belongs
    /// to no line. Each LaidLine records its start offset in that string and the character edges.
    /// Spans group consecutive characters whose typed positions are also consecutive. For example,
    /// text positions 4, 5 and 6 mapped to typed 10, 11 and 12 form one span (4, 3, 10).
    /// </summary>
    private static LaidParagraph Words(string paraId, Dictionary<string, int[]> typed, List<Laying> layings)
    {
        var typedAt = typed.GetValueOrDefault(paraId) ?? [];
        var text = new StringBuilder();
        var lines = new List<LaidLine>();
        var spans = new List<TypedSpan>();
        for (var copy = 0; copy < layings.Count; copy++)
        {
            if (copy > 0)
                text.Append('\n');
            foreach (var (pageNumber, line, characters) in layings[copy].Lines)
            {
                lines.Add(new LaidLine(pageNumber, text.Length, Round(line.Bounds.Y), Round(line.Bounds.Height),
                    [.. characters.Select(character => character.Left)],
                    [.. characters.Select(character => character.Right)]));
                foreach (var character in characters)
                {
                    if (character.Source == paraId && character.SourceAt < typedAt.Length)
                    {
                        var at = typedAt[character.SourceAt];
                        if (at >= 0)
                        {
                            if (spans is [.., var span] && span.Start + span.Length == text.Length && span.TypedStart + span.Length == at)
                                spans[^1] = span with { Length = span.Length + 1 };
                            else
                                spans.Add(new TypedSpan(text.Length, 1, at));
                        }
                    }
                    text.Append(character.Character);
                }
            }
        }
        // Turns the stamped hex ID back into a zero-based order: "0000001A" gives 25.
        return new LaidParagraph(int.Parse(paraId, NumberStyles.HexNumber, CultureInfo.InvariantCulture) - 1, text.ToString(), spans, lines);
    }

    /// <summary>
    /// The first tag parser that matches decides the kind. An inline control inside a paragraph
    /// yields its text and the source offsets it owns, or no mark when its text is empty. A block
    /// control yields the IDs of the paragraphs it contains, or no mark when there are none.
    /// </summary>
    private static Mark? MarkOf(W.SdtElement control)
    {
        var tag = control.SdtProperties?.GetFirstChild<W.Tag>()?.Val?.Value;
        (string Kind, string Path)? tagged =
            SlotTag.Parse(tag) is { } slot ? ("place", slot.Item2)
            : RegionTag.Parse(tag) is { } region ? ("region", region.Item2)
            : ClauseTag.Parse(tag) is { } clause ? ("clause", clause.Item1)
            : tag?.StartsWith("dc-guidance:", StringComparison.Ordinal) == true ? ("guidance", tag["dc-guidance:".Length..])
            : tag == "lornetec:docid" ? ("docid", "docid")
            : null;
        if (tagged is not { } found)
            return null;

        var (id, item) = LogicPath.Split(found.Path);
        if (control.Ancestors<W.Paragraph>().FirstOrDefault() is { } paragraph)
        {
            var words = string.Concat(control.Descendants<W.Text>().Select(text => text.Text));
            // Reference equality, so only this control's own text elements count, even when
            // another element holds the same text.
            var own = control.Descendants<W.Text>().ToHashSet<OpenXmlElement>(ReferenceEqualityComparer.Instance);
            var offsets = ParagraphSourceText.Elements(paragraph)
                .Where(each => own.Contains(each.Item1))
                .SelectMany(each => Enumerable.Range(each.Item2, each.Item1.InnerText.Length))
                .ToHashSet();
            return words.Length != 0
                ? new Mark(found.Kind, id, item, [paragraph.ParagraphId!.Value!], words, offsets.Count > 0 ? offsets : null)
                : null;
        }

        var paraIds = control.Descendants<W.Paragraph>()
            .Select(each => each.ParagraphId?.Value)
            .OfType<string>()
            .ToList();
        return paraIds.Count != 0 ? new Mark(found.Kind, id, item, paraIds, null) : null;
    }

    /// <summary>
    /// Order is body, then floating tables, header and footer, with every table flattened into its
    /// paragraphs.
    /// </summary>
    private static IEnumerable<ParagraphFrame> Paragraphs(PageFrame page)
    {
        IEnumerable<BlockFrame> blocks = page.Body;
        blocks = blocks.Concat(page.FloatingTables.Select(floating => floating.Table));
        if (page.Header is { } header)
            blocks = blocks.Concat(header.Content);
        if (page.Footer is { } footer)
            blocks = blocks.Concat(footer.Content);
        return blocks.SelectMany(Flatten);
    }

    /// <summary>
    /// Recurses through nested tables. Block types other than paragraphs and tables contribute
    /// nothing.
    /// </summary>
    private static IEnumerable<ParagraphFrame> Flatten(BlockFrame block) => block switch
    {
        ParagraphFrame paragraph => [paragraph],
        TableFrame table => table.Rows.SelectMany(row => row.Cells).SelectMany(cell => cell.Blocks).SelectMany(Flatten),
        _ => [],
    };

    /// <summary>
    /// One box per page encloses every frame of the listed paragraphs on that page. For example,
    /// frames at (72,100,400×20) and (72,130,400×40) on page 2 give the box 72,100,400×70.
    /// </summary>
    private static IReadOnlyList<MarkBox> Bands(IReadOnlyList<string> paraIds, Dictionary<string, List<LaidFrame>> frames) =>
        paraIds
            .SelectMany(id => frames.GetValueOrDefault(id) ?? [])
            .GroupBy(laid => laid.PageNumber)
            .Select(page =>
            {
                var left = page.Min(laid => ((BlockFrame)laid.Paragraph).Bounds.X);
                var top = page.Min(laid => ((BlockFrame)laid.Paragraph).Bounds.Y);
                var right = page.Max(laid => ((BlockFrame)laid.Paragraph).Bounds.X + ((BlockFrame)laid.Paragraph).Bounds.Width);
                var bottom = page.Max(laid => ((BlockFrame)laid.Paragraph).Bounds.Y + ((BlockFrame)laid.Paragraph).Bounds.Height);
                return new MarkBox(page.Key, Round(left), Round(top), Round(right - left), Round(bottom - top));
            })
            .OrderBy(box => box.Page)
            .ToList();

    /// <summary>
    /// Tries the paragraphs in order, and the first with any hit wins. Each frame searches
    /// case-insensitively for the next unclaimed occurrence and claims it. For a split paragraph
    /// the search stops at the first fragment with a hit, while repeated copies each get their own
    /// box. A match is only found inside a single frame.
    /// </summary>
    private static IReadOnlyList<MarkBox> WordBoxes(IReadOnlyList<string> paraIds, string words, Dictionary<string, List<LaidFrame>> frames,
        Dictionary<(ParagraphFrame, string), int> taken, RunGeometry geometry)
    {
        foreach (var paraId in paraIds)
        {
            var laid = frames.GetValueOrDefault(paraId) ?? [];
            var repeated = laid.Count > 1 && laid.All(each => each.Paragraph.IsFirstFragment && each.Paragraph.IsFinalFragment);
            var boxes = new List<MarkBox>();
            foreach (var (page, paragraph) in laid)
            {
                var text = new LaidText(paragraph, geometry);
                var occurrence = taken.GetValueOrDefault((paragraph, words));
                var at = text.Find(words, occurrence);
                if (at < 0)
                    continue;
                taken[(paragraph, words)] = occurrence + 1;
                boxes.AddRange(text.BoxesOf(at, at + words.Length).Select(box => box with { Page = page }));
                if (!repeated)
                    break;
            }
            if (boxes.Count > 0)
                return boxes;
        }
        return [];
    }

    /// <summary>
    /// Every occurrence in every laid frame, case-insensitive, headers and footers included, sorted
    /// by page and then by Y. The range is lazy, and TakeWhile stops at the first miss.
    /// </summary>
    private static IReadOnlyList<MarkBox> PhraseBoxes(string phrase, Dictionary<string, List<LaidFrame>> frames, RunGeometry geometry) =>
        frames.Values
            .SelectMany(laid => laid)
            .SelectMany(laid =>
            {
                var text = new LaidText(laid.Paragraph, geometry);
                return Enumerable.Range(0, int.MaxValue)
                    .Select(occurrence => text.Find(phrase, occurrence))
                    .TakeWhile(at => at >= 0)
                    .SelectMany(at => text.BoxesOf(at, at + phrase.Length).Select(box => box with { Page = laid.PageNumber }));
            })
            .OrderBy(box => box.Page)
            .ThenBy(box => box.Y)
            .ToList();

    /// <summary>
    /// Two decimal places, using Math.Round's default rounding of midpoints to even.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 2);

    /// <summary>
    /// Inline marks carry one paragraph ID and their words. Block marks carry every contained ID
    /// and no words. Offsets are null when no source offset was found.
    /// </summary>
    private sealed record Mark(string Kind, string Id, string Item, IReadOnlyList<string> ParaIds, string? Words, IReadOnlySet<int>? Offsets = null);

    private sealed record FileIndex(
        IReadOnlyList<Mark> Marks,
        Dictionary<string, int[]> Typed,
        Dictionary<string, string> Texts,
        List<(string Description, string Side, string ParaId)> Anchors);

    /// <summary>
    /// Left and Right are already rounded. Source is null when the character could not be mapped.
    /// </summary>
    private readonly record struct LaidCharacter(char Character, double Left, double Right, string? Source, int SourceAt);

    private sealed record Laying(List<(int PageNumber, LineFrame Line, List<LaidCharacter> Characters)> Lines);

    /// <summary>
    /// Holds one frame's run texts concatenated, with no separator between lines, and the start
    /// offset of each run in that string.
    /// </summary>
    private sealed class LaidText
    {
        private readonly string _text;
        private readonly RunGeometry _geometry;
        private readonly List<(RunFrame Run, LineFrame Line, int Start)> _runs = [];

        public LaidText(ParagraphFrame frame, RunGeometry geometry)
        {
            _geometry = geometry;
            var text = new StringBuilder();
            foreach (var line in frame.ParagraphLines)
            {
                foreach (var run in line.Runs)
                {
                    _runs.Add((run, line, text.Length));
                    text.Append(run.Text);
                }
            }
            _text = text.ToString();
        }

        /// <summary>
        /// occurrence is zero-based. Each search starts one past the previous hit, so overlaps
        /// count: "aa" in "aaa" is found at 0 and 1.
        /// </summary>
        public int Find(string words, int occurrence)
        {
            var at = -1;
            for (var i = 0; i <= occurrence; i++)
            {
                at = _text.IndexOf(words, at + 1, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                    return -1;
            }
            return at;
        }

        /// <summary>
        /// Returns one box per line for the runs overlapping [start, end). X comes from character
        /// edges, and Y from the runs' bounds. Page is 0 here, and callers set it with a
        /// with-expression.
        /// </summary>
        public IEnumerable<MarkBox> BoxesOf(int start, int end) =>
            _runs
                .Where(run => run.Start < end && run.Start + run.Run.Text.Length > start)
                .GroupBy(run => run.Line)
                .Select(line =>
                {
                    var left = line.Min(run => Edge(run, start));
                    var right = line.Max(run => Edge(run, end));
                    var top = line.Min(run => run.Run.Bounds.Y);
                    var bottom = line.Max(run => run.Run.Bounds.Y + run.Run.Bounds.Height);
                    return new MarkBox(0, Round(left), Round(top), Round(right - left), Round(bottom - top));
                });

        /// <summary>
        /// Clamps the offset into the run. For a five-character run starting at 10, at 3 gives its
        /// left edge and at 20 gives its right edge.
        /// </summary>
        private double Edge((RunFrame Run, LineFrame Line, int Start) run, int at) =>
            _geometry.CharacterBoundaries(run.Run).Boundaries[Math.Clamp(at - run.Start, 0, run.Run.Text.Length)];
    }
}
