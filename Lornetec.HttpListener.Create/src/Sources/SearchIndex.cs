using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// A record's fields, and the folded text of all of them joined in one string.
/// </summary>
public sealed class SearchFields(params SearchField[] fields)
{
    /// <summary>
    /// Fields are kept in the order given; the joined text and every haystack follow that order.
    /// </summary>
    internal SearchField[] Items { get; } = fields;
    /// <summary>
    /// Fields are divided by the same character as FieldStart, so a word found in this string never
    /// spans two fields.
    /// </summary>
    internal string All { get; } = string.Join('\u0001', fields.Select(field => field.Text.Folded));
}

/// <summary>
/// The records of <typeparamref name="T" />, each with its words laid end to end
/// and every record's words joined in one string.
///
/// <para>
/// The joined string is what narrows the records down: a search scans one string
/// rather than every record and every word, and only the records found there are
/// scored.
/// </para>
///
/// <para>
/// One character divides the records, and folded text does not hold it, so no
/// word is found across two records.
/// </para>
/// </summary>
public sealed class SearchIndex<T>
{
    // A record begins at a character that no record's words hold; a field, and a
    // name's initials, begin at another.
    private const char RecordStart = '\x2';
    /// <summary>
    /// The initials haystack is searched for this character followed by the word, so a short word
    /// matches only the start of a name field's initials.
    /// </summary>
    private const char FieldStart = '\x1';

    private readonly T[] _records;
    private readonly SearchFields[] _fields;
    private readonly Haystack _words;
    private readonly Haystack _initials;
    private readonly Haystack _numbers;
    private readonly Lazy<string[]> _vocabulary;

    public SearchIndex(IReadOnlyList<T> records, Func<T, SearchFields> fields)
    {
        // A copy: changes to the list after the index is built are not seen.
        _records = records.ToArray();
        _fields = _records.Select(fields).ToArray();
        _words = new Haystack(_fields, record => record.All);
        _initials = new Haystack(_fields,
            record => Joined(record, SearchFieldKind.Name, text => text.Initials));
        _numbers = new Haystack(_fields,
            record => Joined(record, SearchFieldKind.Number, text => text.Compact));
        // Built only the first time a word is treated as a typo. Words under four characters, or
        // with no ASCII letter, are never typo candidates.
        _vocabulary = new Lazy<string[]>(() =>
            _fields.SelectMany(record => record.Items)
                   .SelectMany(field => field.Text.WordArray)
                   .Where(word => word.Length >= 4 && word.Any(char.IsAsciiLetter))
                   .Distinct(StringComparer.Ordinal)
                   .ToArray());
    }

    public int Count => _records.Length;

    /// <summary>
    /// The records that match <paramref name="query" />, each with its score. Case
    /// and accents are ignored; when two would fold to the same text, this matches
    /// both.
    /// </summary>
    public List<(T Record, int Score)> Matches(SearchQuery query)
    {
        // Every record, each scoring 0.
        if (query.IsEmpty)
        {
            return _records.Select(record => (record, 0)).ToList();
        }

        IReadOnlyList<string> words = query.Words;
        var typoed = new bool[words.Count];
        BitArray? allowed = null;

        for (var at = 0; at < words.Count; at++)
        {
            string word = words[at];
            BitArray hit = _words.Find(word, _records.Length);

            // A word is read as a typo only when no record holds it. Marking it lets Score accept
            // a loose match for that word alone.
            if (query.MayBeTypo(at) && !Any(hit))
            {
                typoed[at] = true;

                // Each known word one typo away adds the records that hold it, so a word like a
                // misspelt surname finds every record with the real one.
                foreach (string suspect in _vocabulary.Value.Where(candidate => TextSearch.OneTypo(word, candidate)))
                {
                    hit.Or(_words.Find(suspect, _records.Length));
                }
            }

            // A short word of letters may also be a name's initials, so the records
            // whose initials hold it are added to those that hold the word.
            if (word is { Length: >= 2 and <= 4 } && word.All(char.IsAsciiLetter))
            {
                hit.Or(_initials.Find(FieldStart + word, _records.Length));
            }

            // Records must match every word. The first word's bits become the set that later words
            // narrow in place.
            allowed = allowed is null ? hit : allowed.And(hit);
        }

        // A number-like query also admits records whose number fields hold it, even when its words
        // miss. Score decides whether they stay. The null check is not needed: the query has at
        // least one word, so the loop above has set the bits.
        if (query.NumberLike && query.Compact.Length >= 2)
        {
            allowed!.Or(_numbers.Find(query.Compact, _records.Length));
        }

        var found = new List<(T, int)>();

        // Scanning in record order keeps found records in the order given; the stable sort in Rank
        // relies on this for ties.
        for (var at = 0; at < _records.Length; at++)
        {
            if (allowed![at] && query.Score(_fields[at], typoed) is { } score)
            {
                found.Add((_records[at], score));
            }
        }

        return found;
    }

    /// <summary>
    /// The records in best-to-worst order, each scored by how the words were
    /// found. Records that score the same keep the order they were given in.
    /// </summary>
    public List<T> Rank(SearchQuery query, Func<T, int>? boost = null)
    {
        // An empty query gives every record in the order given, and the boost is not applied.
        return query.IsEmpty
            ? _records.ToList()
            : Matches(query)
                .OrderByDescending(found => found.Score + (boost?.Invoke(found.Record) ?? 0))
                .Select(found => found.Record)
                .ToList();
    }

    /// <summary>
    /// True when any bit is set; false for no records.
    /// </summary>
    private static bool Any(BitArray bits)
    {
        foreach (object bit in bits)
        {
            if ((bool)bit)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A record with no field of this kind gives an empty string and is never found in that
    /// haystack.
    /// </summary>
    private static string Joined(SearchFields record, SearchFieldKind kind, Func<SearchText, string> part)
    {
        var sb = new System.Text.StringBuilder();

        foreach (SearchField field in record.Items)
        {
            if (field.Kind == kind)
            {
                sb.Append(FieldStart).Append(part(field.Text));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The words laid end to end, in an order that keeps each record one run.
    /// </summary>
    private sealed class Haystack
    {
        private readonly string _text;
        private readonly int[] _starts; // Where each record's words begin.

        public Haystack(SearchFields[] records, Func<SearchFields, string> text)
        {
            var sb = new System.Text.StringBuilder();
            _starts = new int[records.Length];

            // Each record's text follows the character that begins a record; where
            // it starts is kept, so that a position in the text names its record.
            for (var at = 0; at < records.Length; at++)
            {
                // Every record adds at least this character, so the starts rise strictly and a
                // binary search over them is valid.
                sb.Append(RecordStart);
                _starts[at] = sb.Length;
                sb.Append(text(records[at]));
            }

            _text = sb.ToString();
        }

        /// <summary>
        /// Which records hold <paramref name="part" /> somewhere in their text.
        /// </summary>
        public BitArray Find(string part, int count)
        {
            var bits = new BitArray(count);
            int at = _text.IndexOf(part, StringComparison.Ordinal);

            while (at >= 0)
            {
                // An exact hit means the match begins the record. Otherwise the complement points
                // past the record that holds it. With starts 1, 5, 9, a match at 6 gives ~2, so
                // record 1.
                int record = Array.BinarySearch(_starts, at);
                record = record >= 0 ? record : ~record - 1;
                bits[record] = true;

                if (record + 1 >= _starts.Length)
                {
                    break;
                }

                // The search resumes at the next record, so each record is set once and the rest
                // of a matched record is not scanned.
                at = _starts[record + 1];
                at = _text.IndexOf(part, at, StringComparison.Ordinal);
            }

            return bits;
        }
    }

}

/// <summary>
/// A field's text in normal form, folded once so that a search only compares.
///
/// <para>
/// Besides the folded text it keeps its words, its words joined without the
/// spaces between them, and the first letter of each word.
/// </para>
/// </summary>
public sealed class SearchText
{
    /// <summary>
    /// The text of every field that has no value, shared rather than allocated
    /// for each.
    /// </summary>
    public static readonly SearchText Empty = new(string.Empty);

    private SearchText(string folded)
    {
        Folded = folded;
        // Splitting empty text would give one empty word, whose first letter Initials could not
        // take.
        WordArray = folded.Length == 0 ? [] : folded.Split(' ');
        Compact = folded.Replace(" ", string.Empty, StringComparison.Ordinal);
        // Three words folding to "alpha beta gamma" give "abg".
        Initials = string.Concat(WordArray.Select(word => word[0]));
    }

    public string Folded { get; }

    public IReadOnlyList<string> Words => WordArray;

    internal string[] WordArray { get; }

    /// <summary>
    /// The words without the spaces between them.
    /// </summary>
    public string Compact { get; }

    /// <summary>
    /// The words' first letters: what <c>PWP</c> is found in.
    /// </summary>
    public string Initials { get; }

    public static SearchText Of(string? text)
    {
        // Null or empty text shares Empty; any other text is folded.
        return string.IsNullOrEmpty(text) ? Empty : new SearchText(TextSearch.Fold(text));
    }
}

public readonly record struct SearchField(
    SearchText Text,
    int Weight = 1,
    SearchFieldKind Kind = SearchFieldKind.Words);
