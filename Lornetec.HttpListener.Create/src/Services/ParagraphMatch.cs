using System.Text;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Matches a letter's paragraphs against a library's clauses, reading each as
/// unchanged, edited, different or out of date.
/// </summary>
public static class ParagraphMatch
{
    /// <summary>The text is the template's wording, word for word.</summary>
    public const string Unchanged = "unchanged";

    /// <summary>The text has been edited; the amounts say how much.</summary>
    public const string Edited = "edited";

    /// <summary>
    /// The text matches its clause at a score of at least Related but below EditedFloor.
    /// </summary>
    public const string Different = "different";

    /// <summary>
    /// The text is the wording of an earlier version of its own clause.
    /// </summary>
    public const string OutOfDate = "outOfDate";

    /// <summary>
    /// The kind of a redline segment whose text a fill printed.
    /// </summary>
    public const string FilledSegment = "filled";

    /// <summary>
    /// A match scoring at least this reads as edited; below it, as different.
    /// </summary>
    public const double EditedFloor = 0.5;

    /// <summary>
    /// Below this a shortlisted clause is not taken to be the paragraph's.
    /// </summary>
    public const double Related = 0.25;

    /// <summary>The most paragraphs read; the rest are counted as skipped.</summary>
    public const int MaxCandidates = 2000;

    /// <summary>Shortlist this many by wording before computing either score.</summary>
    public const int Shortlist = 4;

    /// <summary>Older versions indexed for each clause.</summary>
    public const int OlderVersions = 3;

    /// <summary>
    /// An inexact <see cref="OutOfDate"/> match must clear the current version by this
    /// much.
    /// </summary>
    public const double OlderLead = 0.1;

    /// <summary>
    /// The share of a clause's shingles a paragraph must hold for the clause to be
    /// shortlisted.
    /// </summary>
    public const double ShortlistContainment = 0.15;

    /// <summary>
    /// A paragraph longer than this is not read.
    /// </summary>
    public const int MaxCandidateWords = 3000;

    /// <summary>
    /// A paragraph shorter than this is not read.
    /// </summary>
    public const int MinCandidateWords = 6;

    /// <summary>
    /// The most cells an alignment may take; a larger pairing is left without fills.
    /// </summary>
    public const int MaxAlignCells = 4_000_000;

    /// <summary>
    /// This token stands for a whole hole in the clause's wording, and for a whole fill in the
    /// paragraph's reading.
    /// </summary>
    private const string HoleToken = "\u0001";

    /// <summary>
    /// The share of a region's shingles the paragraph must hold for the region to count.
    /// </summary>
    private const double RegionHeld = 0.5;

    /// <summary>
    /// Indexes a library's clauses once, so several letters matched against
    /// one library do not each score against every clause.
    /// </summary>
    public static Index IndexOf(ITemplateLibrary library) => new(
        from template in library.Ids.Select(id => library.Find(id)).OfType<Template>()
        where template.IsClause
        select template,
        clause => PatternOrNull(clause),
        clause => library.Versions(clause.Id)
            .Where(version => version < clause.Version)
            .OrderDescending()
            .Take(OlderVersions)
            .Select(version => library.Find(clause.Id, version))
            .OfType<Template>());

    private static ClausePattern? PatternOrNull(Template clause)
    {
        try
        {
            return ClausePattern.Of(clause);
        }
        catch (Exception error) when (
            error is IOException
            or UnauthorizedAccessException
            || WordFile.Unreadable(error))
        {
            return null;
        }
    }

    /// <summary>Reads the paragraphs against one library.</summary>
    public static ParagraphMatchReport Run(
        IReadOnlyList<ParagraphCandidate> candidates,
        ITemplateLibrary library,
        Index? index = null) =>
        Run(candidates, [(library, null, index ?? IndexOf(library))]);

    /// <summary>
    /// Reads the paragraphs against every library given. Every library's index
    /// shortlists a paragraph; the fittest clause wins, ties going to a current
    /// match over an out-of-date one, then to the earlier library.
    /// </summary>
    public static ParagraphMatchReport Run(
        IReadOnlyList<ParagraphCandidate> candidates,
        IReadOnlyList<(ITemplateLibrary Library, string? Key, Index Index)> libraries)
    {
        // Only the first MaxCandidates paragraphs are read; the report's last value counts how
        // many were cut off, or 0 when none were.
        var scored = candidates.Take(MaxCandidates)
            .Select(candidate => new ParagraphMatchResult
            {
                Start = candidate.Start,
                End = candidate.End,
                Match = BestAcrossLibraries(candidate.Text, libraries),
            })
            .ToList();

        var clauses = scored.Select(result => result.Match).OfType<ParagraphMatchClause>().ToList();

        return new(scored, new(
            scored.Count,
            clauses.Count(match => match.Reads == Unchanged),
            clauses.Count(match => match.Reads == Edited),
            clauses.Count(match => match.Reads == Different),
            clauses.Count(match => match.Reads == OutOfDate),
            scored.Count - clauses.Count,
            clauses.Count(match => match.Position is not null and not "preferred")),
            Math.Max(0, candidates.Count - MaxCandidates));
    }

    private static ParagraphMatchClause? BestAcrossLibraries(
        string text,
        IReadOnlyList<(ITemplateLibrary Library, string? Key, Index Index)> libraries)
    {
        ParagraphMatchClause? best = null;
        foreach (var (library, key, index) in libraries)
        {
            var match = Best(text, index, library, key);
            // Only a strictly higher score replaces the current best, so on an equal score the
            // earlier library keeps it. The one exception is a current match, which displaces an
            // out-of-date one.
            if (match is not null
                && (best is null
                    || match.Score > best.Score
                    || (match.Score == best.Score && best.OutOfDate is not null && match.OutOfDate is null)))
            {
                best = match;
            }
        }

        return best;
    }

    private static ParagraphMatchClause? Best(
        string raw,
        Index index,
        ITemplateLibrary library,
        string? key)
    {
        var paragraph = Paragraph.Of(raw);
        if (paragraph.Words.Count < MinCandidateWords || paragraph.Words.Count > MaxCandidateWords)
        {
            return null;
        }

        var shingles = ClauseSimilarity.Shingles(paragraph.Tokens);
        var best = Fittest(index.Shortlisted(shingles), paragraph, shingles);

        // The redline is built only at or above Related. Below that the paragraph can still be
        // read through an older version, or else it stays unmatched.
        var comparison = best is not null && best.Score >= Related
            ? ClauseRedline.Compare(best.Filled, paragraph.Text)
            : null;

        // An exact read of a current clause is the answer.
        if (comparison is { Changes: 0 })
        {
            return MatchOf(best!, comparison, library, key);
        }

        var older = Older(paragraph, shingles, index, best, library, key);
        return older ?? (comparison is not null
            ? MatchOf(best!, comparison, library, key)
            : null);
    }

    /// <summary>
    /// The paragraph against older versions of the clauses: an older version that
    /// reads it exactly, or that clears the current version by <see cref="OlderLead"/>,
    /// makes the current clause's match out of date, unless the current clause
    /// reads it exactly.
    /// </summary>
    private static ParagraphMatchClause? Older(
        Paragraph paragraph,
        IReadOnlySet<string> shingles,
        Index index,
        Fitted? current,
        ITemplateLibrary library,
        string? key)
    {
        var older = Fittest(index.ShortlistedOlder(shingles), paragraph, shingles);
        if (older is null || older.Score < Related)
        {
            return null;
        }

        var olderComparison = ClauseRedline.Compare(older.Filled, paragraph.Text);
        var exact = olderComparison.Changes == 0;
        // An exact older read always passes here. An inexact one must reach EditedFloor and also
        // beat the current score by OlderLead: a current 0.62 against an older 0.70 fails, since
        // 0.70 < 0.72.
        if (!exact
            && (older.Score < EditedFloor
                || older.Score < (current?.Score ?? 0) + OlderLead))
        {
            return null;
        }

        var clause = older.Clause!;
        // The older version's clause must still be loaded as a current clause. If it is not, there
        // is nothing to call out of date.
        if (index.CurrentOf(clause.Id) is not (var now, var pattern))
        {
            return null;
        }

        // This refits the current version of the older version's own clause, which may not be the
        // clause Best chose.
        var fitted = Fit(pattern, paragraph, shingles) with { Clause = now };
        var comparison = ClauseRedline.Compare(fitted.Filled, paragraph.Text);
        if (comparison.Changes == 0)
        {
            return MatchOf(fitted, comparison, library, key);
        }

        var update = RefillStructure.UpdateOf(now.Id, clause.Version, library);
        var match = MatchOf(fitted, comparison, library, key);

        // The older version's answers are kept for fields the current clause
        // still has and its own reading left out.
        return new ParagraphMatchClause
        {
            ClauseId = match.ClauseId,
            Version = match.Version,
            Name = match.Name,
            Score = exact ? 1 : Math.Round(older.Score, 2),
            Reads = OutOfDate,
            OutOfDate = new ParagraphMatchOutOfDate(
                clause.Version,
                !exact,
                olderComparison.Changes,
                update?.MustUpdate == true,
                update?.Reason),
            Changes = match.Changes,
            Summary = match.Summary,
            Segments = match.Segments,
            Position = match.Position,
            Preferred = match.Preferred,
            Answers = [
                ..match.Answers,
                ..AnswersOf(clause, older.HoleText)
                    .Where(answer => now.Field(answer.FieldId) is not null
                        && match.Answers.All(own => own.FieldId != answer.FieldId)),
            ],
        };
    }

    /// <summary>
    /// The fittest clause of a shortlist against one paragraph: the highest
    /// score, ties going to a clause without a position over one with a
    /// position, then to the newer version of the same clause.
    /// </summary>
    private static Fitted? Fittest(
        IEnumerable<(Template Clause, ClausePattern Pattern)> shortlist,
        Paragraph paragraph,
        IReadOnlySet<string> shingles)
    {
        Fitted? best = null;
        foreach (var (clause, pattern) in shortlist)
        {
            var fitted = Fit(pattern, paragraph, shingles);
            if (best is null
                || fitted.Score > best.Score
                || (fitted.Score == best.Score
                    && (clause.PositionOf is null && best.Clause!.PositionOf is not null
                        || (clause.Id == best.Clause!.Id && clause.Version > best.Clause.Version))))
            {
                best = fitted with { Clause = clause };
            }
        }

        return best;
    }

    private static ParagraphMatchClause MatchOf(
        Fitted best,
        ClauseComparison comparison,
        ITemplateLibrary library,
        string? key)
    {
        var exact = comparison.Changes == 0;
        var clause = best.Clause!;
        var family = ClausePositions.FamilyOf(library, clause);
        return new()
        {
            ClauseId = TemplateKey.Of(clause.Id, key),
            Version = clause.Version,
            Name = clause.Name,
            Score = exact ? 1 : Math.Round(best.Score, 2),
            Reads = exact
                ? Unchanged
                : best.Score >= EditedFloor ? Edited : Different,
            Changes = comparison.Changes,

            Summary = comparison.Summary,

            // An exact read has no segments.
            Segments = exact ? null : WithFills(comparison.Segments, best.Fills),

            Position = clause.PositionOf is not null || family is not null
                ? ClausePositions.PositionOfClause(clause)
                : null,
            Preferred = clause.PositionOf is { } preferred && family is not null
                ? new ClauseSuccessor(TemplateKey.Of(preferred, key), family.Preferred.Name)
                : null,

            Answers = AnswersOf(clause, best.HoleText),
        };
    }

    internal static Fitted Fit(
        ClausePattern pattern,
        Paragraph paragraph,
        IReadOnlySet<string> shingles)
    {
        // Only pieces whose regions the paragraph holds carry credit.
        var pieces = Held(pattern.Pieces, shingles, paragraph.Tokens);

        // Held pieces' wording, in order, and every held slot's piece.
        List<(string? Word, int Piece)> held = [];
        for (var piece = 0; piece < pieces.Count; piece++)
        {
            // A hole keeps its place as a single marker.
            if (pieces[piece].Hole is not PatternHole.None)
            {
                held.Add((null, piece));
                continue;
            }

            held.AddRange(ClauseSimilarity.Words().Matches(pieces[piece].Text)
                .Select(match => ((string?)match.Value.ToLowerInvariant(), piece)));
        }

        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        int Intern(string token)
        {
            if (!ids.TryGetValue(token, out var id))
            {
                ids[token] = id = ids.Count;
            }

            return id;
        }

        // Holes take id -1, and interned ids start at 0, so a hole never pairs with a paragraph
        // word. Both sides share one table, so equal ids mean equal words.
        var standard = held.Select(word => (Id: word.Word is null ? -1 : Intern(word.Word), word.Piece)).ToList();
        var other = paragraph.Tokens.Select(Intern).ToArray();

        // Memory is quadratic in both counts, so a pairing too large is left
        // without fills.
        var fills = (long)(standard.Count + 1) * (other.Length + 1) <= MaxAlignCells
            ? Align(standard, other)
            : new();

        SplitNeighbours(fills, pieces, paragraph);

        // No fill runs longer than its hole's cap.
        var caps = Caps(pieces);

        // Iterating a snapshot lets the loop write back to the dictionary. With a cap of 3, a fill
        // of words 10..15 is cut to 10..12.
        foreach (var (piece, fill) in fills.ToList())
        {
            fills[piece] = (
                fill.First,
                Math.Min(fill.Last, fill.First + caps[piece] - 1));
        }

        var filled = new StringBuilder();
        var pieceFills = new List<(int First, int Last)>();
        var holeText = new List<(string Slot, string Text)>();
        for (var piece = 0; piece < pieces.Count; piece++)
        {
            if (pieces[piece].Hole is PatternHole.None)
            {
                filled.Append(pieces[piece].Text);
                continue;
            }

            if (!fills.TryGetValue(piece, out var fill))
            {
                if (piece + 1 < pieces.Count)
                {
                    // No fill: a space left before the punctuation that
                    // follows the hole goes.
                    var after = pieces[piece + 1].Text;
                    // This turns "the " + ", and" into "the, and" when the hole between them got
                    // no fill.
                    if (after is [var first, ..] && !char.IsLetterOrDigit(first))
                    {
                        TrimEnd(filled);
                    }
                }

                continue;
            }

            // Widened over the punctuation against it, so a fill and its hole
            // match as one unit.
            var fit = Widened(
                paragraph.Text,
                paragraph.Words[fill.First].Offset,
                paragraph.Words[fill.Last].Offset + paragraph.Words[fill.Last].Length,
                piece > 0 && pieces[piece - 1].Hole is PatternHole.None ? pieces[piece - 1].Text : "",
                piece + 1 < pieces.Count && pieces[piece + 1].Hole is PatternHole.None ? pieces[piece + 1].Text : "");

            // The fill is cut from the paragraph itself, so its own spelling and case carry into
            // the filled text.
            var text = paragraph.Text[fit.Start..fit.End];
            filled.Append(text);
            // Fill ranges are character offsets in paragraph.Text, with an exclusive end.
            // WithFills reads them against that same text.
            pieceFills.Add((fit.Start, fit.End));
            // Only slot holes yield answers; other holes fill text alone.
            if (pieces[piece].Hole is PatternHole.Slot)
            {
                holeText.Add((pieces[piece].Text, text));
            }
        }

        var wording = held.Select(word => word.Word ?? HoleToken).ToList();

        // The words a fill stood for read as one hole marker, as the clause's
        // wording does.
        var fillEnds = fills.Values.ToDictionary(fill => fill.First, fill => fill.Last);
        var read = new List<string>();
        for (var at = 0; at < paragraph.Tokens.Count; at++)
        {
            if (fillEnds.TryGetValue(at, out var last))
            {
                read.Add(HoleToken);
                // This jumps to the fill's last word; the loop's increment then moves past it.
                at = last;
                continue;
            }

            read.Add(paragraph.Tokens[at]);
        }

        // Both sides collapse a filled hole to one HoleToken, so a filled hole scores as matching
        // wording whatever its length.
        var result = ClauseSimilarity.Of(ClauseSimilarity.Shingles(wording), ClauseSimilarity.Shingles(read));
        return new(result, Paragraph.Unnumbered(filled.ToString()), pieceFills, holeText);
    }

    /// <summary>
    /// Each piece's cap in words: a hole's own, plus that of a hole right
    /// after it (across at most one blank piece), since such holes share one fill.
    /// </summary>
    private static int[] Caps(IReadOnlyList<PatternPiece> pieces)
    {
        var caps = pieces.Select(piece => piece.MaxWords).ToArray();
        // The walk goes backwards so caps[after] already includes the holes after it. Adjacent
        // holes capped 2, 3 and 4 become 9, 7 and 4.
        for (var piece = pieces.Count - 1; piece >= 0; piece--)
        {
            if (pieces[piece].Hole is PatternHole.None)
            {
                continue;
            }

            // A piece that is only whitespace between two holes does not keep them from sharing
            // one fill.
            var after = piece + 1 < pieces.Count
                    && pieces[piece + 1].Hole is PatternHole.None
                    && pieces[piece + 1].Text.Trim().Length == 0
                ? piece + 2 : piece + 1;

            if (after < pieces.Count && pieces[after].Hole is not PatternHole.None)
            {
                caps[piece] += caps[after];
            }
        }

        return caps;
    }

    /// <summary>
    /// Where two holes sit either side of wording with no words in it and only
    /// the first got a fill, splits that fill at the wording so each hole gets
    /// its own side.
    /// </summary>
    private static void SplitNeighbours(
        Dictionary<int, (int First, int Last)> fills,
        IReadOnlyList<PatternPiece> pieces,
        Paragraph paragraph)
    {
        for (var piece = 0; piece + 2 < pieces.Count; piece++)
        {
            if (pieces[piece].Hole is PatternHole.None
                || pieces[piece + 1].Hole is not PatternHole.None
                || pieces[piece + 2].Hole is PatternHole.None
                || !fills.TryGetValue(piece, out var before)
                || fills.ContainsKey(piece + 2))
            {
                continue;
            }

            var between = pieces[piece + 1].Text;
            // Only wording that holds no words, such as ", " or " / ", can serve as a split point.
            if (between.Trim().Length == 0 || ClauseSimilarity.Words().IsMatch(between))
            {
                continue;
            }

            var from = paragraph.Words[before.First].Offset;
            var to = paragraph.Words[before.Last].Offset + paragraph.Words[before.Last].Length;
            var split = paragraph.Text.IndexOf(between, from, to - from, StringComparison.Ordinal);

            // Failing that, the wording without its surrounding spaces.
            var present = between;
            if (split < 0)
            {
                present = between.Trim();
                split = paragraph.Text.IndexOf(present, from, to - from, StringComparison.Ordinal);
            }

            if (split < 0)
            {
                continue;
            }

            // Words wholly before the separator go to the first hole and words after it to the
            // second. Both sides must keep a word, or the fill is left whole.
            var first = Enumerable.Range(before.First, before.Last - before.First + 1)
                .Where(word => paragraph.Words[word].Offset < split)
                .ToList();
            var second = Enumerable.Range(before.First, before.Last - before.First + 1)
                .Where(word => paragraph.Words[word].Offset >= split + present.Length)
                .ToList();

            if (first.Count is 0 || second.Count is 0)
            {
                continue;
            }

            fills[piece] = (first[0], first[^1]);
            fills[piece + 2] = (second[0], second[^1]);
        }
    }

    /// <summary>
    /// Takes back the spaces at the end of the text.
    /// </summary>
    private static void TrimEnd(StringBuilder text)
    {
        while (text.Length > 0 && text[^1] == ' ')
        {
            text.Length--;
        }
    }

    /// <summary>
    /// A fill absorbs the punctuation against it in the text, less what the
    /// wording either side of its hole already carries.
    /// </summary>
    private static (int Start, int End) Widened(
        string text,
        int start,
        int end,
        string before,
        string after)
    {
        static bool Mark(char character) => !char.IsWhiteSpace(character) && !char.IsLetterOrDigit(character);

        // When the wording before the hole ends in punctuation with no space after it, that
        // punctuation stays with the wording. For example, with "(" before the hole and "(x)" in
        // the text, the fill starts at "x". After "the ", a leading quote goes into the fill
        // instead.
        var backed = before.Length - before.TrimEnd().Length > 0
            ? 0 : before.Reverse().TakeWhile(Mark).Count();
        var leading = after.Length - after.TrimStart().Length > 0
            ? 0 : after.TakeWhile(Mark).Count();

        var widenedStart = start;
        while (widenedStart > 0 && Mark(text[widenedStart - 1])) { widenedStart--; }
        start = Math.Min(start, widenedStart + backed);

        var widenedEnd = end;
        while (widenedEnd < text.Length && Mark(text[widenedEnd])) { widenedEnd++; }
        end = Math.Max(end, widenedEnd - leading);

        return (start, end);
    }

    /// <summary>
    /// Keeps the pieces whose regions the paragraph holds: a region counts when
    /// at least half its wording's shingles are in the paragraph or, where its
    /// wording has no shingles, when every word of it is.
    /// </summary>
    private static List<PatternPiece> Held(
        IReadOnlyList<PatternPiece> pieces,
        IReadOnlySet<string> shingles,
        IReadOnlyList<string> tokens)
    {
        var regions = pieces.SelectMany(piece => piece.Regions).Distinct(StringComparer.Ordinal).ToList();
        if (regions.Count is 0)
        {
            // A clause with no marked regions keeps all its pieces.
            return pieces.ToList();
        }

        var words = tokens.ToHashSet(StringComparer.Ordinal);
        var held = regions.Where(region =>
        {
            var covering = pieces.Where(piece => piece.Regions.Contains(region)).ToList();

            var expected = ClausePattern.Shingled(covering.Select(piece => piece.Hole is PatternHole.None ? piece.Text : null));
            if (expected.Count > 0)
            {
                // A region with 10 shingles, 5 of them in the paragraph, gives 0.5, which meets
                // RegionHeld.
                return expected.Count(shingles.Contains) / (double)expected.Count >= RegionHeld;
            }

            return covering
                .Where(piece => piece.Hole is PatternHole.None)
                .SelectMany(piece => ClauseSimilarity.Tokens(piece.Text))
                .ToList()
                .All(words.Contains);
        }).ToHashSet(StringComparer.Ordinal);

        // A piece with no regions is always kept. A piece in several regions needs every one of
        // them held.
        return pieces.Where(piece => piece.Regions.All(held.Contains)).ToList();
    }

    /// <summary>
    /// Aligns the clause's words with the paragraph's by longest common
    /// subsequence; the paragraph words a hole stands against become its fill.
    /// </summary>
    private static Dictionary<int, (int First, int Last)> Align(
        IReadOnlyList<(int Id, int Piece)> standard,
        int[] other)
    {
        var rows = standard.Count;

        // LCS[row, column] for the suffixes standard[row..] and other[column..],
        // stored flat, one row at a time.
        var width = other.Length + 1;
        // An LCS never exceeds the shorter side. Paragraphs Best reads have at most 3000 words,
        // far inside ushort's 65535, and ushort halves the table's memory against int.
        var lcs = new ushort[(rows + 1) * width];
        ushort Lcs(int at, int by) => lcs[(at * width) + by];
        for (var row = rows - 1; row >= 0; row--)
        {
            for (var column = other.Length - 1; column >= 0; column--)
            {
                lcs[(row * width) + column] = standard[row].Id >= 0 && standard[row].Id == other[column]
                    ? (ushort)(lcs[((row + 1) * width) + column + 1] + 1)
                    : Math.Max(
                        lcs[((row + 1) * width) + column],
                        lcs[(row * width) + column + 1]);
            }
        }

        // Walking forward, broken toward the earliest pairing.
        var fills = new Dictionary<int, (int First, int Last)>();
        var (standardAt, otherAt) = (0, 0);
        while (standardAt < rows && otherAt < other.Length)
        {
            var here = Lcs(standardAt, otherAt);
            var (standardId, piece) = standard[standardAt];
            // A pairing is taken only when it lies on a longest path, so equal words off that path
            // are passed over.
            if (standardId >= 0 && standardId == other[otherAt] && here == Lcs(standardAt + 1, otherAt + 1) + 1)
            {
                standardAt++;
                otherAt++;
            }
            else if (standardId < 0 && Lcs(standardAt, otherAt + 1) == here)
            {
                fills[piece] = fills.TryGetValue(piece, out var first) ? (first.First, otherAt) : (otherAt, otherAt);
                otherAt++;
            }
            else if (Lcs(standardAt + 1, otherAt) == here)
            {
                standardAt++;
            }
            else
            {
                // This is an extra paragraph word that lies outside any hole.
                otherAt++;
            }
        }

        return fills;
    }

    /// <summary>
    /// Marks the parts of unchanged segments that a fill printed as
    /// <see cref="FilledSegment"/>.
    /// </summary>
    private static IReadOnlyList<RedlineSegment> WithFills(
        IReadOnlyList<RedlineSegment> segments,
        IReadOnlyList<(int First, int Last)> fills)
    {
        if (fills.Count is 0)
        {
            return segments;
        }

        var read = new List<RedlineSegment>();
        var live = 0;
        foreach (var segment in segments)
        {
            // Deleted text is only in the clause, so only same and inserted segments advance the
            // offset. Together they are assumed to spell out the paragraph text the fills point
            // into.
            if (segment.Kind != "same")
            {
                read.Add(segment);
                if (segment.Kind == "inserted")
                {
                    live += segment.Text.Length;
                }

                continue;
            }

            var start = live;
            var end = live + segment.Text.Length;
            var written = start;
            // A fill's Last is an exclusive end. This keeps fills that overlap the segment,
            // clipped to it.
            foreach (var (filled, last) in fills
                .Where(fill => fill.Last > start && fill.First < end)
                .OrderBy(fill => fill.First))
            {
                var from = Math.Max(filled, start);
                var to = Math.Min(last, end);
                if (from > written)
                {
                    Add(read, "same", segment.Text[(written - start)..(from - start)]);
                }

                Add(read, FilledSegment, segment.Text[(from - start)..(to - start)]);
                written = to;
            }

            if (written < end)
            {
                Add(read, "same", segment.Text[(written - start)..]);
            }

            live = end;
        }

        return read;
    }

    private static void Add(List<RedlineSegment> segments, string kind, string text)
    {
        if (text.Length is 0)
        {
            return;
        }

        // Runs of the same kind merge, so splitting a segment never leaves neighbours of one kind.
        if (segments.Count > 0 && segments[^1].Kind == kind)
        {
            segments[^1] = segments[^1] with { Text = segments[^1].Text + text };
            return;
        }

        segments.Add(new(kind, text));
    }

    /// <summary>
    /// The letter's own reading of each slot, as answers to the clause's
    /// fields: text, long text and money take the text as read, an enum the
    /// code of the option whose label or code it reads; other types are left out.
    /// </summary>
    private static IReadOnlyList<MatchedAnswer> AnswersOf(
        Template clause,
        IReadOnlyList<(string Slot, string Text)> holes)
    {
        var answers = new List<MatchedAnswer>();
        foreach (var (marker, text) in holes)
        {
            if (!clause.Slots.TryGetValue(marker, out var slot)
                || clause.Field(slot.Field) is not { } field
                || answers.Any(answer => answer.FieldId == field.Id))
            {
                continue;
            }

            var value = field.Type switch
            {
                "text" or "longText" or "money" => text,
                "enum" => field.Options
                    .FirstOrDefault(option => string.Equals(option.Label, text, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(option.Code, text, StringComparison.OrdinalIgnoreCase))?.Code,
                _ => null,
            };

            if (value is not null)
            {
                answers.Add(new(field.Id, value));
            }
        }

        return answers;
    }

    /// <summary>
    /// Clauses indexed for reading: each one's wording shingled once, with an
    /// inverted index from shingle to the clauses whose wording holds it, so
    /// a paragraph is shortlisted by touching only the clauses it could
    /// plausibly be rather than all of them.
    /// </summary>
    public sealed class Index
    {
        private readonly Shelf _current = new();
        private readonly Shelf _older = new();
        private readonly Dictionary<string, (Template Clause, ClausePattern Pattern)> _byId = new(StringComparer.Ordinal);

        /// <param name="clauses">The clause library's clauses.</param>
        /// <param name="patternOf">
        /// Builds a clause's pattern, or <c>null</c> when it cannot be built -
        /// such a clause is skipped rather than failing the library, and one
        /// with no wording is skipped.
        /// </param>
        /// <param name="olderOf">The older versions of a clause.</param>
        public Index(
            IEnumerable<Template> clauses,
            Func<Template, ClausePattern?> patternOf,
            Func<Template, IEnumerable<Template>>? olderOf = null)
        {
            // Clauses without a position first, then by id.
            foreach (var clause in clauses.OrderBy(clause => clause.PositionOf is null ? 0 : 1).ThenBy(clause => clause.Id, StringComparer.Ordinal))
            {
                var pattern = patternOf(clause);
                if (pattern is null || pattern.WordingShingles.Count is 0)
                {
                    continue;
                }

                _current.Add(clause, pattern);
                // When two clauses share an id, the last one added is the one CurrentOf returns.
                _byId[clause.Id] = (clause, pattern);

                // An older version goes in only where its wording differs from
                // the current version's and from every older one already in.
                var seen = new HashSet<string>(StringComparer.Ordinal) { Wording(pattern) };
                foreach (var older in olderOf?.Invoke(clause) ?? [])
                {
                    if (patternOf(older) is { } pattern2
                        && pattern2.WordingShingles is { Count: > 0 }
                        && seen.Add(Wording(pattern2)))
                    {
                        _older.Add(older, pattern2);
                    }
                }
            }
        }

        public int Count => _current.Count;

        public int OlderCount => _older.Count;

        internal IEnumerable<(Template, ClausePattern)> Shortlisted(IReadOnlySet<string> shingles) =>
            _current.Shortlisted(shingles);

        internal IEnumerable<(Template, ClausePattern)> ShortlistedOlder(IReadOnlySet<string> shingles) =>
            _older.Shortlisted(shingles);

        /// <summary>The loaded clause an older version belongs to.</summary>
        internal (Template Clause, ClausePattern Pattern)? CurrentOf(string id) =>
            _byId.TryGetValue(id, out var current) ? current : null;

        /// <summary>
        /// Wording is compared by tokens joined with single spaces. Versions that differ only in
        /// what tokenizing drops count as the same, and holes compare by their kind alone.
        /// </summary>
        private static string Wording(ClausePattern pattern) =>
            string.Join('\n', pattern.Pieces.Select(piece => piece.Hole is PatternHole.None
                ? string.Join(' ', ClauseSimilarity.Tokens(piece.Text))
                : HoleToken + piece.Hole));

        /// <summary>
        /// One set of clauses shingled once, with the inverted index back to
        /// them - shared between the current clauses and the older versions
        /// a paragraph is also shortlisted against.
        /// </summary>
        private sealed class Shelf
        {
            private readonly List<(Template Clause, ClausePattern Pattern)> _entries = [];
            private readonly Dictionary<string, List<int>> _postings = new(StringComparer.Ordinal);

            public int Count => _entries.Count;

            public void Add(Template clause, ClausePattern pattern)
            {
                foreach (var shingle in pattern.WordingShingles)
                {
                    if (!_postings.TryGetValue(shingle, out var clauses))
                    {
                        _postings[shingle] = clauses = [];
                    }

                    // An entry's index is the count before it is added, so postings point at the
                    // entry added on the next line.
                    clauses.Add(_entries.Count);
                }

                _entries.Add((clause, pattern));
            }

            public IEnumerable<(Template, ClausePattern)> Shortlisted(IReadOnlySet<string> shingles)
            {
                var hits = new Dictionary<int, int>();
                foreach (var shingle in shingles)
                {
                    if (_postings.TryGetValue(shingle, out var clauses))
                    {
                        foreach (var clause in clauses)
                        {
                            hits[clause] = hits.GetValueOrDefault(clause) + 1;
                        }
                    }
                }

                // Containment is the shared shingles over the clause's own shingles. A clause with
                // 40 shingles sharing 6 gives 0.15 and is shortlisted; at most Shortlist clauses
                // are kept, highest first.
                return hits
                    .Select(hit => (Top: hit.Key, Containment: (double)hit.Value / _entries[hit.Key].Pattern.WordingShingles.Count))
                    .Where(hit => hit.Containment >= ShortlistContainment)
                    .OrderByDescending(hit => hit.Containment)
                    .ThenBy(hit => hit.Top)
                    .Take(Shortlist)
                    .Select(hit => _entries[hit.Top]);
            }
        }
    }

    internal sealed record Paragraph(
        string Text,
        IReadOnlyList<(int Offset, int Length)> Words,
        IReadOnlyList<string> Tokens)
    {
        /// <summary>
        /// The text normalized, with any typed number taken off the start of
        /// each line.
        /// </summary>
        public static string Unnumbered(string text) =>
            ClauseText.Normalize(string.Join('\n', ClauseText.Normalize(text).Split('\n').Select(ClauseBankShaping.WithoutTypedNumber)));

        public static Paragraph Of(string raw)
        {
            // Word offsets refer to the normalized, unnumbered text, not to raw, and fills are cut
            // from that same text.
            var text = Unnumbered(ClauseText.WithoutControlMarks(raw));
            var words = ClauseSimilarity.Words().Matches(text);
            return new(
                text,
                [.. words.Select(match => (match.Index, match.Length))],
                [.. words.Select(match => match.Value.ToLowerInvariant())]);
        }
    }

    internal sealed record Fitted(
        double Score,
        string Filled,
        IReadOnlyList<(int First, int Last)> Fills,
        IReadOnlyList<(string Slot, string Text)> HoleText)
    {
        public Template? Clause { get; init; }
    }
}
