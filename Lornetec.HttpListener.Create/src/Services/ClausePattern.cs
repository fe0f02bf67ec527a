using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A clause template's drafted wording as a sequence of pieces: literal wording and its
/// holes - slots, terms and cross-references - and every piece keeps the regions it sits in.
/// </summary>
public sealed class ClausePattern
{
    public required IReadOnlyList<PatternPiece> Pieces { get; init; }

    /// <summary>
    /// The shingles of the prose only: holes leave the comparison. <c>null</c> breaks a run:
    /// shingles never span two runs of prose. Computed once.
    /// </summary>
    public IReadOnlySet<string> WordingShingles => _wordingShingles
        ??= Shingled(Pieces.Select(piece => piece.Hole == PatternHole.None ? piece.Text : null));
    private IReadOnlySet<string>? _wordingShingles;

    /// <summary>
    /// Read once per save: a render compares one file's documents against every clause of
    /// the set.
    /// </summary>
    private static readonly ConcurrentDictionary<(string path, DateTime written), ClausePattern> Read = new();

    public static ClausePattern Of(Template clause)
    {
        // Read once per save, not once per comparison.
        var written = File.GetLastWriteTimeUtc(clause.WordTemplatePath);
        // Under a race the factory may run more than once, but only one pattern is kept per key.
        return Read.GetOrAdd((clause.WordTemplatePath, written), key =>
        {
            using var document = WordprocessingDocument.Open(key.path, false, WordFile.Settings);
            return Of(ClauseBlocks.Body(document));
        });
    }

    /// <summary>
    /// The same, read from a document's blocks rather than its file.
    /// </summary>
    public static ClausePattern Of(IEnumerable<OpenXmlElement> blocks)
    {
        var reader = new Reader();
        foreach(var block in blocks)
            reader.Walk(block);
        return new ClausePattern { Pieces = reader.Finish() };
    }

    /// <summary>
    /// Walks blocks in document order, gathering wording until a hole or region boundary ends the
    /// current piece.
    /// </summary>
    private sealed class Reader
    {
        private List<PatternPiece> Pieces { get; } = [];

        public List<PatternPiece> Finish()
        {
            Flush();
            return Pieces;
        }

        /// <summary>
        /// Fields nest, so any open cross-reference whose result has begun hides the text beneath
        /// it.
        /// </summary>
        private bool InReferenceResult => _fields.Any(open => open.cross && open.resulted);

        public void Walk(OpenXmlElement element)
        {
            switch(element)
            {
                case SdtElement sdt:
                    // Slot and term controls become a single hole and their content is never
                    // walked. The tag is tried as slot, term, guidance, then region, and the first
                    // match wins.
                    if(SlotTag.Parse(DocumentAssembly.TagOf(sdt)) is var (_, tag))
                        Hole(PatternHole.Slot, tag);
                    else if(TermTag.Parse(DocumentAssembly.TagOf(sdt)) is var (_, reference))
                        Hole(PatternHole.Term, reference);
                    // The picker's hint lines in a region's slot: setup instructions, which
                    // edits neither count as nor produce - the text under the bracket does.
                    else if(DocumentAssembly.TagOf(sdt)?.StartsWith("dc-guidance:", System.StringComparison.Ordinal) == true)
                    {}
                    else if(RegionTag.Parse(DocumentAssembly.TagOf(sdt)) is var (_, regionTag))
                    {
                        // The region's prose is its own piece: every paragraph of the region
                        // is wholly its own.
                        Flush();
                        // Regions form a stack. Each piece copies the list when it is added, so a
                        // later pop never changes it.
                        _regions.Add(regionTag);
                        Children(sdt);
                        Flush();
                        _regions.RemoveAt(_regions.Count - 1);
                    }
                    else
                        Children(sdt);
                    return;
                // Properties, tracked deletions and moved-away text add nothing to the drafted
                // wording.
                case SdtProperties
                  or SdtEndCharProperties
                  or ParagraphProperties
                  or RunProperties
                  or DeletedRun
                  or MoveFromRun:
                    return;
                // A cross-reference field is a hole in its own right, not wording.
                case SimpleField simple when IsReference(simple.Instruction?.Value):
                    // The field's children are not walked, so its displayed result never becomes
                    // wording.
                    Hole(PatternHole.Reference, string.Empty);
                    return;
                case FieldChar fieldChar:
                    Field(fieldChar);
                    return;
                case FieldCode:
                    // The instruction is gathered until the field's result begins.
                    if(_fields.TryPeek(out var field) && !field.resulted)
                        field.code.Append(((OpenXmlLeafTextElement)element).Text);
                    return;
                case Text rendered:
                    // A cross-reference field's result is the hole already recorded, not wording.
                    if(!InReferenceResult)
                        _wording.Append(rendered.Text);
                    return;
                // A single space keeps the words on either side of a tab or break from merging
                // into one token.
                case TabChar or Break or CarriageReturn:
                    if(!InReferenceResult)
                        _wording.Append(' ');
                    return;
                case Paragraph:
                    Children(element);
                    _wording.Append('\n');
                    return;
                default:
                    Children(element);
                    return;
            }
        }

        private void Children(OpenXmlElement element)
        {
            foreach(var child in element.ChildElements)
                Walk(child);
        }

        private void Field(FieldChar fieldChar)
        {
            switch(fieldChar.FieldCharType?.Value)
            {
                case var begin when begin == FieldCharValues.Begin:
                    // A new field starts with empty code and no result.
                    _fields.Push((new StringBuilder(), false, false));
                    break;
                // A separate with no open field matches no case and is ignored.
                case var separate when separate == FieldCharValues.Separate && _fields.TryPop(out var open):
                    // The result is what the viewer and the renderer see; the code is what
                    // says what KIND of result it is, so the cross flag is decided here.
                    var cross = IsReference(open.code.ToString());
                    // A reference nested in another reference's result records no second hole.
                    if(cross && !InReferenceResult)
                        Hole(PatternHole.Reference, string.Empty);
                    _fields.Push(new(open.code, true, cross));
                    break;
                case var end when end == FieldCharValues.End:
                    // An end with nothing open is ignored.
                    _ = _fields.TryPop(out _);
                    break;
            }
        }

        /// <summary>
        /// For example, "REF _dcc_a \h" counts and "REF _Ref12345 \h" does not.
        /// </summary>
        private static bool IsReference(string? instruction) =>
            instruction is not null
            // Only a REF to an element bookmark counts; a conventional bookmark (_Ref12345)
            // is not a reference.
            && instruction.TrimStart().StartsWith("REF", System.StringComparison.OrdinalIgnoreCase)
            && instruction.Contains("_dcc_", System.StringComparison.Ordinal);

        private void Hole(PatternHole hole, string id)
        {
            Flush();
            Pieces.Add(new(hole, id, [.._regions]));
        }

        private void Flush()
        {
            // Empty wording makes no piece, so consecutive holes sit next to each other.
            if(_wording.Length == 0)
                return;
            Pieces.Add(new(PatternHole.None, _wording.ToString(), [.._regions]));
            _ = _wording.Clear();
        }

        private readonly List<string> _regions = [];
        private readonly StringBuilder _wording = new();

        /// <summary>The open fields: their instruction, whether their result has begun, whether they cross-reference.</summary>
        private readonly Stack<(StringBuilder code, bool resulted, bool cross)> _fields = new();
    }

    internal static IReadOnlySet<string> Shingled(IEnumerable<string?> runs)
    {
        var shingles = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var words = new System.Collections.Generic.List<string>();

        void Flush()
        {
            // A run under three words contributes no shingles.
            if(words.Count >= 3)
                shingles.UnionWith(ClauseSimilarity.Shingles(words));
            words.Clear();
        }

        foreach(var run in runs)
        {
            if(run is null)
            {
                Flush();
                continue;
            }
            words.AddRange(ClauseSimilarity.Tokens(run));
        }
        Flush();
        return shingles;
    }

    public const int SlotWords = 40;

    /// <summary>A term's phrase is whatever the drafter types for a single thing: it fits inside a line or two.</summary>
    public const int TermWords = 6;

    /// <summary>
    /// "Pay {amount} to [Seller]." gives wording "Pay ", slot "amount", wording " to ", term
    /// "Seller" and wording ".". Parsed pieces carry no regions.
    /// </summary>
    public static ClausePattern Parse(string text)
    {
        var pieces = new List<PatternPiece>();
        var wording = new StringBuilder();
        for(var at = 0; at < text.Length; at++)
        {
            var close = text[at] switch
            {
                '[' => ']',
                '{' => '}',
                _ => '\0',
            };
            // There is no nesting: the first matching close ends the hole, so "[a{b]" is the term
            // "a{b". An unclosed bracket stays as wording, and "[]" is an empty term.
            var end = close == '\0' ? -1 : text.IndexOf(close, at + 1);
            if(end < 0)
            {
                _ = wording.Append(text[at]);
                continue;
            }
            if(wording.Length > 0)
                pieces.Add(new(PatternHole.None, wording.ToString(), []));
            _ = wording.Clear();
            pieces.Add(new(close == '}' ? PatternHole.Slot : PatternHole.Term, text[(at + 1)..end], []));
            // The loop's increment then steps past the close.
            at = end;
        }
        if(wording.Length > 0)
            pieces.Add(new(PatternHole.None, wording.ToString(), []));
        return new() { Pieces = pieces };
    }
}

/// <summary>
/// One piece of a clause's pattern: wording (<see cref="PatternHole.None"/>) or a hole with its
/// id, and the regions it sits in.
/// </summary>
public sealed record PatternPiece(PatternHole Hole, string Text, IReadOnlyList<string> Regions)
{
    /// <summary>
    /// This is the most words a hole's fill may take. Wording is 0.
    /// </summary>
    public int MaxWords => Hole switch
    {
        PatternHole.Slot => ClausePattern.SlotWords,
        PatternHole.Term or PatternHole.Reference => ClausePattern.TermWords,
        _ => 0,
    };
}
