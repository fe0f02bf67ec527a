/*
 * Scores records against a folded query and orders them. Parse folds the text once and splits it
 * into words. Matches decides which words may be typos, then calls Score on every record's fields;
 * Rank sorts what Matches returns by score plus an optional boost. Score adds each word's best
 * field tier times the field's weight, a phrase bonus for queries of several words, and a number
 * score. A record missing any word is dropped, unless it has a number match.
 */
using System.Runtime.CompilerServices;

namespace Lornetec.HttpListener.Create.Sources;

public sealed class SearchQuery
{
    internal const int Exact = 8;
    internal const int Prefix = 6;
    internal const int InitialsMatch = 4;
    internal const int Inside = 3;
    internal const int Typo = 2;
    internal const int Phrase = 5;
    /// <summary>
    /// The number ranks are powers of ten far above the word constants, so in a summed score the
    /// number part usually decides the order.
    /// </summary>
    internal const int NumberWhole = 1_000_000;
    internal const int NumberStarts = 100_000;
    internal const int NumberInside = 10_000;

    private readonly string[] _words;
    private readonly bool[] _letters;
    private readonly bool _numberLike;

    private SearchQuery(string folded)
    {
        Folded = folded;
        _words = folded.Length == 0 ? [] : folded.Split(' ');
        _letters = _words.Select(word => word.All(char.IsAsciiLetter)).ToArray();
        Compact = folded.Replace(" ", string.Empty, StringComparison.Ordinal);
        // A query needs two or more characters and one digit to be number-like: "ab 1" compacts to
        // "ab1" and qualifies, "7" does not.
        _numberLike = Compact.Length >= 2 && Compact.Any(char.IsAsciiDigit);
    }

    public string Folded { get; }

    public IReadOnlyList<string> Words => _words;

    public string Compact { get; }

    public bool IsEmpty => _words.Length == 0;

    public static SearchQuery Parse(string? query)
    {
        return new SearchQuery(TextSearch.Fold(query ?? string.Empty));
    }

    public int? Score(SearchFields record)
    {
        return Score(record, null);
    }

    /// <summary>
    /// When typos is null, every letter-only word that was not found directly is tried loosely as a
    /// typo.
    /// </summary>
    internal int? Score(SearchFields record, bool[]? typos)
    {
        if (IsEmpty)
            return 0;

        var fields = record.Items;
        var numbers = _numberLike ? NumberScore(fields) : 0;
        var words = 0;

        for (var at = 0; at < _words.Length; at++)
        {
            string word = _words[at];
            var tier = 0;

            // Testing the joined text first skips the per-field tiers for a word that appears in
            // no field.
            if (record.All.Contains(word, StringComparison.Ordinal))
            {
                foreach (SearchField field in fields)
                {
                    tier = Math.Max(tier, TextSearch.Tier(word, field.Text) * field.Weight);
                }
            }

            if (tier == 0 && _letters[at])
            {
                bool typo = typos?[at] ?? true;

                foreach (SearchField field in fields)
                {
                    tier = Math.Max(tier, TextSearch.LooseTier(word, field, typo) * field.Weight);
                }
            }

            // A word found nowhere rejects the record, unless a number field matched: "12/345
            // smith" still keeps the matter numbered 12/345.
            if (tier == 0 && numbers == 0)
            {
                return null;
            }

            words += tier;
        }

        if (_words.Length > 1)
        {
            var phrase = 0;

            foreach (SearchField field in fields)
            {
                if (TextSearch.StartsAWord(field.Text.Folded, Folded))
                {
                    phrase = Math.Max(phrase, Phrase * field.Weight);
                }
            }

            words += phrase;
        }

        return numbers + words;
    }

    internal bool MayBeTypo(int i)
    {
        return _letters[i] && _words[i].Length >= 5;
    }

    internal bool NumberLike => _numberLike;

    internal int NumberScore(SearchField[] fields)
    {
        var best = 0;

        foreach (SearchField field in fields)
        {
            var compact = field.Text.Compact;

            if (field.Kind != SearchFieldKind.Number || compact.Length == 0)
                continue;

            // For query "1234", a field "1234" scores 1,000,000, "12345" scores 100,000 and
            // "991234" scores 10,000, each times the field's weight. A query of "12" is never
            // matched inside a number.
            var rank = compact == Compact ? NumberWhole
                : compact.StartsWith(Compact, StringComparison.Ordinal) ? NumberStarts
                : Compact.Length >= 3 && compact.Contains(Compact, StringComparison.Ordinal) ? NumberInside
                : 0;

            best = Math.Max(best, rank * field.Weight);
        }

        return best;
    }

    public IEnumerable<T> Rank<T>(
        IEnumerable<T> records,
        Func<T, SearchFields> fields,
        Func<T, int>? boost = null)
    {
        if (IsEmpty)
        {
            // An empty query returns the records unchanged and unfiltered.
            return records;
        }

        return Matches(records, fields)
            .OrderByDescending(found => found.Score + (boost?.Invoke(found.Record) ?? 0))
            .Select(found => found.Record);
    }

    public List<(T Record, int Score)> Matches<T>(
        IEnumerable<T> records,
        Func<T, SearchFields> fields)
    {
        // Each record's fields are fetched once and kept in a list, because the typo check and the
        // scoring both read them.
        var all = records.Select(record => (Record: record, Fields: fields(record))).ToList();
        var typos = new bool[_words.Length];

        // A word counts as a typo only when no record at all contains it, so a word that is found
        // somewhere is never loosened.
        for (var at = 0; at < typos.Length; at++)
            typos[at] = MayBeTypo(at) && !all.Exists(each => each.Fields.All.Contains(_words[at], StringComparison.Ordinal));

        var found = new List<(T, int)>();

        foreach ((T Record, SearchFields Fields) each in all)
        {
            if (Score(each.Fields, typos) is { } score)
                found.Add((each.Record, score));
        }

        return found;
    }
}
