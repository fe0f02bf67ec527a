namespace Lornetec.HttpListener.Create.Sources;

using System.Globalization;
using System.Text;

/// <summary>Makes words comparable however they were typed, and
/// grades how closely a typed word matches the words of a text.</summary>
public static class TextSearch
{
    /// <summary>Folds case, accents and letters that stand for others,
    /// and turns every run of other characters into a single space
    /// between words.</summary>
    public static string Fold(string text)
    {
        // Capacity is only a starting size: a letter spelled out, such as ß as "ss", makes the
        // result longer than the input. Example: "  Crème-Brûlée!" folds to "creme brulee", and
        // "Straße" to "strasse".
        StringBuilder folded = new(text.Length);
        // Set when a boundary was passed; the space goes in only
        // before the next letter, so none leads or trails.
        bool gap = false;
        // Runes keep a letter outside the Basic Multilingual Plane whole. An ill-formed surrogate
        // comes out as the replacement character, which is a symbol, so it only breaks a word.
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (rune.Value < 128)
            {
                char ascii = (char)rune.Value;
                if (char.IsAsciiLetterOrDigit(ascii))
                {
                    Append(folded, ref gap, char.ToLowerInvariant(ascii));
                    continue;
                }

                // An apostrophe or a backtick joins a word rather
                // than breaking it.
                if (ascii != '\'' && ascii != '`')
                    gap = folded.Length > 0;
                continue;
            }

            // A mark written apart from its base is dropped.
            UnicodeCategory category = Rune.GetUnicodeCategory(rune);
            switch (category)
            {
                case UnicodeCategory.NonSpacingMark:
                case UnicodeCategory.SpacingCombiningMark:
                case UnicodeCategory.EnclosingMark:
                    continue;
                case UnicodeCategory.UppercaseLetter:
                case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter:
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.OtherLetter:
                case UnicodeCategory.DecimalDigitNumber:
                    // Lowercase and decompose, drop the marks the
                    // decomposition brings out, and spell out the
                    // letters that do not decompose.
                    foreach (Rune part in Rune.ToLowerInvariant(rune)
                        .ToString().Normalize(NormalizationForm.FormD).EnumerateRunes())
                    {
                        UnicodeCategory partOf = Rune.GetUnicodeCategory(part);
                        if (partOf == UnicodeCategory.NonSpacingMark
                            || partOf == UnicodeCategory.SpacingCombiningMark
                            || partOf == UnicodeCategory.EnclosingMark)
                            continue;

                        Rune folding = Rune.ToLowerInvariant(part);
                        // Only BMP letters are looked up in Plain; a supplementary letter goes
                        // through as it is. The final sigma becomes σ, so a word ending in it
                        // matches the same word typed with the medial form.
                        string plain = folding.IsBmp ? Plain((char)folding.Value)
                            : folding.ToString();
                        for (int step = 0; step < plain.Length; step++)
                        {
                            char character = plain[step];
                            Append(folded, ref gap, character);
                        }
                    }
                    continue;
            }

            // The acute accent and the curly single quotes join a word
            // as the ASCII apostrophe does.
            int code = rune.Value;
            // '´' is a modifier symbol and the curly quotes are punctuation, so they reach this
            // point rather than the letter cases. Skipping them without touching gap turns "don’t"
            // into "dont".
            if (code == '´' || code is '‘' or '’')
                continue;

            // Everything else is a boundary: math operators,
            // currency, punctuation, symbols and separators.
            gap = folded.Length > 0;
        }

        return folded.ToString();
    }

    /// <summary>Appends a letter, first adding the space a boundary
    /// before it asked for.</summary>
    static void Append(StringBuilder folded, ref bool gap, char c)
    {
        // gap is set only once something has been written, so the result never starts with a
        // space, and a boundary at the end never writes one.
        if (gap)
            folded.Append(' ');

        gap = false;
        folded.Append(c);
    }

    /// <summary>The letters a canonical decomposition leaves alone,
    /// spelled out as the plain letters a search is typed with.</summary>
    static string Plain(char c) => c switch
    {
        '\u00DF' => "ss",
        '\u00E6' => "ae",
        '\u00F8' => "o",
        '\u0153' => "oe",
        '\u00F0' => "d",
        '\u0111' => "d",
        '\u0142' => "l",
        '\u00FE' => "th",
        '\u0131' => "i",
        '\u03C2' => "σ",
        _ => c.ToString()
    };

    /// <summary>How directly a word matches the words of a text:
    /// 8 for a whole word, 6 for the start of a word, 3 for a word of
    /// at least three letters found inside one, otherwise 0.</summary>
    internal static int Tier(string word, SearchText text)
    {
        int strongest = 0;

        // Example for "ann": the words ["joanna"] give 3, ["anna"] give 6 and ["ann"] give 8. An
        // empty word starts every word, so it scores at least 6 wherever the text has a word.
        foreach (string heard in text.WordArray)
        {
            if (heard.StartsWith(word, StringComparison.Ordinal))
            {
                if (heard.Length == word.Length)
                    return 8;

                // An exact match may still come later, so the loop goes on. strongest never drops
                // once raised.
                strongest = 6;
                continue;
            }

            // A match inside a word cannot beat 3, so it is looked for only while nothing has
            // matched.
            if (strongest >= 3 || word.Length < 3)
                continue;

            if (heard.Contains(word, StringComparison.Ordinal))
                strongest = 3;
        }

        return strongest;
    }

    /// <summary>The fall-back to <see cref="Tier" />: 4 where a short
    /// word starts the initials of a name, 2 where a word of at least
    /// five letters is one typo away from a word of the field,
    /// otherwise 0.</summary>
    internal static int LooseTier(string word, SearchField field, bool typo)
    {
        if (field.Kind == SearchFieldKind.Name)
        {
            int length = word.Length;

            if (length >= 2 && length <= 4
                && field.Text.Initials.StartsWith(word, StringComparison.Ordinal))
                return 4;
        }

        // Words long enough that one edit does not match nearly anything.
        if (typo && word.Length >= 5)
        {
            // A word shorter than this cannot be within one edit, not even of a prefix. Longer
            // words stay in, since OneTypo also compares against their start.
            foreach (string heard in field.Text.WordArray)
                if (heard.Length >= word.Length - 1 && OneTypo(word, heard))
                    return 2;
        }

        return 0;
    }

    /// <summary>Whether a typed word is one edit away from a word, or
    /// from the start of a longer one.</summary>
    internal static bool OneTypo(string typed, string word)
    {
        if (WithinOneEdit(typed.AsSpan(), word.AsSpan()))
        {
            return true;
        }

        if (word.Length <= typed.Length)
        {
            return false;
        }

        // Compares against the word's start cut to the typed length, cut one shorter for an extra
        // character typed, and cut one longer for a dropped one. Example: "recieve" against
        // "receivers" matches through "receive", by one swap. The longer cut is skipped where it
        // would be the whole word, which was already compared.
        return WithinOneEdit(typed.AsSpan(), word.AsSpan(0, typed.Length))
            || WithinOneEdit(typed.AsSpan(), word.AsSpan(0, typed.Length - 1))
            || (word.Length > typed.Length + 1 && WithinOneEdit(typed.AsSpan(), word.AsSpan(0, typed.Length + 1)));
    }

    /// <summary>Whether the spans match, or differ by one substitution,
    /// one swap of adjacent characters, or one character added or
    /// dropped.</summary>
    internal static bool WithinOneEdit(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
    {
        if (Math.Abs(a.Length - b.Length) > 1)
            return false;

        // Example of a swap: "form" and "from" first differ at 1. There 'o' and 'r' cross over,
        // and the tails "m" agree.
        int i = 0;
        // i ends at the first difference, or at the end of the shorter span.
        while (i < a.Length && i < b.Length && a[i] == b[i])
            i++;

        if (i == a.Length && i == b.Length)
            return true;

        // Substitution: the tails must agree past the one character
        // that differs.
        if (a.Length == b.Length)
            return a[(i + 1)..].SequenceEqual(b[(i + 1)..])

                // An adjacent swap, typed the other way round.
                || (i + 1 < a.Length && a[i] == b[i + 1] && a[i + 1] == b[i]
                    && a[(i + 2)..].SequenceEqual(b[(i + 2)..]));

        // Deletion or addition: skip the extra character in the
        // longer span.
        return a.Length <= b.Length
            ? a[i..].SequenceEqual(b[(i + 1)..])
            : a[(i + 1)..].SequenceEqual(b[i..]);
    }

    /// <summary>Whether the phrase occurs in the text at the start of
    /// a word.</summary>
    internal static bool StartsAWord(string text, string phrase)
    {
        int at = text.IndexOf(phrase, StringComparison.Ordinal);

        while (at >= 0)
        {
            // Words in folded text are parted by exactly one space, so a space before the match
            // marks a word start.
            if (at == 0 || text[at - 1] == ' ')
                return true;

            // Searching on from the next character finds overlapping matches. In "banana ana",
            // "ana" is found at 1 and at 3 inside a word before it is found at 7. An empty phrase
            // is found at 0, so it always counts.
            at = text.IndexOf(phrase, at + 1, StringComparison.Ordinal);
        }

        return false;
    }
}
