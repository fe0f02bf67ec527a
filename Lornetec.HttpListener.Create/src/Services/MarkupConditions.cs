using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Reads the condition inside a markup's <c>if</c>.
///
/// A bare name (<c>if Executor.Name</c>) is a test of the answer's truth; a
/// nested path is the same test with a longer name. Negation, brackets, <c>and</c>
/// and <c>or</c> build the tree around those tests.
///
/// Each grammar hands this a written condition and gets a tree back.
/// What we do not read we keep, and carry through unchanged.
/// </summary>
public static partial class MarkupConditions
{
    /// <summary>
    /// One lexeme, read from where the last one ended: a quoted string, an
    /// operator or bracket, a run of words up to the next symbol or boolean
    /// keyword, or a number. What it rejects - a symbol the language does not
    /// take, or a quote that never closes - ends the read.
    /// </summary>
    [GeneratedRegex(
        @"\G\s*(?:" +
            // Straight and typographic quotes, double and single.
            @"(?<str>""[^""]*""" +
                "|'[^']*'" +
                "|“[^”]*”" +
                "|[‘][^’]*[’])" +
            // A symbol on its own - an operator, or punctuation.
            @"|(?<op>==|!=|<>|<=|>=|=|<|>|&&|\|\||!|\(|\)|,)" +
            // Words. Spaces are ordinary in a name, so one `word` lexeme carries
            // words up to the next symbol, the end of the text, or a boolean keyword.
            @"|(?<word>[A-Za-z_][A-Za-z0-9_.\[\]]*(?:\s+[A-Za-z_][A-Za-z0-9_.\[\]]*)*?)(?=\s*(?:==|!=|<>|<=|>=|=|<|>|&&|\|\||\(|\)|,|$|\s+(?i:and|or|not|is)\b))" +
            // A number, optionally negative, optionally with a fraction.
            @"|(?<num>-?\d+(?:\.\d+)?))",
        RegexOptions.CultureInvariant)]
    private static partial Regex Lexeme();


    /// <summary>
    /// The tree for a written condition.
    ///
    /// Unread when the text uses a syntax this language does not read, or when
    /// anything is left over after the condition - what we do not read we keep,
    /// and carry through unchanged.
    /// </summary>
    public static MarkupCondition Parse(string text)
    {
        // Lex returns null when some character could not be lexed. In that case none of the text
        // is read, and it is kept whole.
        var tokens = Lex(text);
        if (tokens is null)
        {
            return new MarkupCondition.Unread(text.Trim());
        }

        var reader = new Reader(tokens);
        // Or binds loosest, so the read starts there. `a or b and c` becomes Any(a, All(b, c)).
        var parsed = reader.Or();

        // And the text has to end where the condition ends. `if a ) junk`
        // is not a condition.
        return parsed is not null && reader.Done
            ? parsed
            : new MarkupCondition.Unread(text.Trim());
    }

    /// <summary>
    /// Returns the tokens in reading order, or null when any stretch of the text is not a lexeme.
    /// Strings come back as a leading '"' followed by their inner text.
    /// </summary>
    static List<string>? Lex(string text)
    {
        var tokens = new List<string>();
        var at = 0;
        while (at < text.Length)
        {
            // Only spaces remain. The pattern needs a lexeme after its spaces, so matching here
            // would fail and reject a condition that merely ends in spaces.
            if (string.IsNullOrWhiteSpace(text[at..]))
            {
                break;
            }

            // The \G anchor pins the match to `at`, so characters that cannot be lexed are never
            // skipped over.
            var lexeme = Lexeme().Match(text, at);

            // It ends rather than falls over. A string that never closes, or a
            // character the condition's syntax does not take, is a syntax we reject
            // whole: what we did not read, we keep intact.
            if (!lexeme.Success || lexeme.Length == 0)
            {
                return null;
            }

            // A string is kept with one leading '"' and no closing quote, so the
            // reader can tell it from a name.
            foreach (var group in new[] { "str", "op", "num" })
            {
                if (lexeme.Groups[group].Success)
                {
                    // Both quotes are dropped and one '"' is added, so `'Smith'` and `“Smith”`
                    // both become `"Smith`.
                    tokens.Add(group == "str"
                        ? '"' + lexeme.Groups[group].Value[1..^1]
                        : lexeme.Groups[group].Value);
                }
            }
            // `word` may still carry boolean keywords between names
            // (`isDraft and active`); they are split out here.
            if (lexeme.Groups["word"].Success)
            {
                // The lazy word run stops before a keyword but not after one, so `and active`
                // arrives as a single lexeme and is split here into `and` and `active`. Keywords
                // match in any case.
                foreach (var word in Regex.Split(lexeme.Groups["word"].Value.Trim(), @"\s+(?=(?i:and|or|not|is)\b)|(?<=\b(?i:and|or|not|is))\s+"))
                {
                    tokens.Add(word.Trim());
                }
            }

            at = lexeme.Index + lexeme.Length;
        }
        return tokens;
    }

    /// <summary>
    /// These are compared ignoring case, and only against unquoted operands. A quoted "yes" is
    /// compared as a string.
    /// </summary>
    static readonly HashSet<string> TruthWords = new(StringComparer.OrdinalIgnoreCase) { "true", "yes" };
    static readonly HashSet<string> FalseWords = new(StringComparer.OrdinalIgnoreCase) { "false", "no" };

    /// A recursive-descent reader over the lexed tokens.
    sealed class Reader(List<string> tokens)
    {
        /// <summary>
        /// Index of the next unread token. It only ever moves forward.
        /// </summary>
        int _at;

        /// Every token was read. A condition that leaves tokens behind is one
        /// we did not read.
        public bool Done => _at == tokens.Count;

        string? Peek =>
            _at < tokens.Count ? tokens[_at] : null;


        /// <summary>
        /// Advances only when the next token equals one of the given words, ignoring case, so `AND`
        /// and `Or` read like their lower-case forms.
        /// </summary>
        bool Take(params string[] any)
        {
            var next = Peek;
            if (next != null && any.Any(word => string.Equals(word, next, StringComparison.OrdinalIgnoreCase)))
            {
                _at++;
                return true;
            }
            return false;
        }

        // A condition we cannot read is expected, not exceptional: each level
        // returns null rather than throwing, and the caller keeps the text intact.

        /// Or. This is the top: a series of AND's.
        public MarkupCondition? Or()
        {
            var branches = new List<MarkupCondition>();
            do
            {
                var branch = And();
                if (branch == null)
                {
                    return null;
                }
                branches.Add(branch);
            }
            while (Take("or", "||"));

            // A single branch is returned as itself, so a lone test is never wrapped in a one-item
            // Any.
            return branches.Count == 1
                ? branches[0]
                : new MarkupCondition.Any(branches);
        }

        /// And. This is the next level down: a series of NOT's.
        MarkupCondition? And()
        {
            var terms = new List<MarkupCondition>();
            do
            {
                var term = Unary();
                if (term == null)
                {
                    return null;
                }
                terms.Add(term);
            }
            while (Take("and", "&&"));

            return terms.Count == 1
                ? terms[0]
                : new MarkupCondition.All(terms);
        }

        /// Not, or a bracketed condition.
        MarkupCondition? Unary()
        {
            if (Take("not", "!"))
            {
                // The recursion lets negations stack: `not ! a` becomes Not(Not(Truth(a))).
                var operand = Unary();
                return operand == null ? null : new MarkupCondition.Not(operand);
            }
            if (Take("("))
            {
                var operand = Or();
                // A bracket that never closes fails the whole condition.
                return operand == null || !Take(")") ? null : operand;
            }
            return Comparison();
        }

        MarkupCondition? Comparison()
        {
            var subject = Peek;
            // A name never starts with '"', so a string or an operator here means there is no
            // subject.
            if (subject == null || IsOperator(subject) || subject.StartsWith('"'))
            {
                return null;
            }
            // The subject is consumed before deciding which form follows it.
            _at++;

            // A function-style test of one name:
            //   if answered(Executor.Name)
            if (Take("("))
            {
                var name = Peek;
                // Only one token may sit between the brackets. Take(name) cannot fail here; it
                // only steps past the token.
                if (name == null || IsOperator(name) || !Take(name) || !Take(")"))
                {
                    return null;
                }

                var path = name.TrimStart('"');

                // Function names match in any case. An unknown one becomes an Unread inside the
                // tree, so the rest of the condition is still read.
                return subject.ToLowerInvariant() switch
                {
                    "answered" or "hasvalue" or "isnotempty" or "defined" => new MarkupCondition.Answered(path),
                    "unanswered" or "isempty" or "notanswered" or "valueisempty" => new MarkupCondition.Not(new MarkupCondition.Answered(path)),
                    "istrue" => new MarkupCondition.Truth(path),
                    "isfalse" => new MarkupCondition.Not(new MarkupCondition.Truth(path)),
                    "not" => new MarkupCondition.Not(new MarkupCondition.Truth(path)),
                    _ => new MarkupCondition.Unread($"{subject}({name.TrimStart('"')})")
                };
            }

            // is
            // if A is defined
            // if A is not defined
            if (Take("is"))
            {
                var negated = Take("not");
                // defined is the only `is` condition we understand.
                if (!Take("defined"))
                {
                    // Anything after `is` other than `defined` or `not defined` makes the whole
                    // condition unread.
                    return null;
                }
                var defined = new MarkupCondition.Answered(subject);
                return negated ? new MarkupCondition.Not(defined) : defined;
            }

            // if A = B, if A == "B"
            // if A != "B", if A <> B      - negated
            var comparator = Peek;
            if (comparator is "=" or "==" or "!=" or "<>")
            {
                // The position is kept so that unread text repeats the operator as written, `=` or
                // `==`.
                var equal = _at++;
                var operand = Peek;
                if (operand == null || IsOperator(operand))
                {
                    return null;
                }
                _at++;

                // Booleans with equals op.

                MarkupCondition booleanOp = operand is "\"Y" or "\"y" or "\"true" or "\"True"
                    ? new MarkupCondition.Truth(subject)
                    : operand is "\"N" or "\"n" or "\"false" or "\"False"
                        ? new MarkupCondition.Not(new MarkupCondition.Truth(subject))
                        : !operand.StartsWith('"')
                            ? TruthWords.Contains(operand)
                                ? new MarkupCondition.Truth(subject)
                                : FalseWords.Contains(operand)
                                    ? new MarkupCondition.Not(new MarkupCondition.Truth(subject))
                                    // truly unrecognised condition
                                    : new MarkupCondition.Unread($"{subject} {tokens[equal]} {operand}")
                            : new MarkupCondition.Is(subject, operand[1..]); // eating that quote mark;

                // `Married = "Y"` gives Truth(Married), `Status = 'Open'` gives Is(Status, "Open")
                // and `Age = 5` gives Unread("Age = 5"). For `!=` and `<>` a read result is wrapped
                // in Not, so `Married != no` gives Not(Not(Truth(Married))).
                return comparator is "!=" or "<>" && booleanOp is not MarkupCondition.Unread ? new MarkupCondition.Not(booleanOp) : booleanOp;
            }

            // Greater/lesser than - is kept as written.

            if (comparator is "<" or ">" or "<=" or ">=")
            {
                // Ordered comparisons are never made into a tree. `Age >= '18'` is kept as
                // Unread("Age >= 18"), with the string marker dropped.
                var op = tokens[_at++];
                var operand = Peek;
                if (operand == null)
                {
                    return null;
                }
                _at++;
                return new MarkupCondition.Unread($"{subject} {op} {operand.TrimStart('"')}");
            }

            // if TargetExchanged - a bare name is a test of the answer's truth.
            if (!TruthWords.Contains(subject))
            {
                // A bare `true` or `yes` is not taken as a name; it stays unread as written.
                return new MarkupCondition.Truth(subject);
            }

            // A bare truth word: leave it untouched.
            return new MarkupCondition.Unread(subject);
        }

        /// <summary>
        /// Word operators match in any case and symbols match exactly, so a keyword in any case is
        /// never read as a name.
        /// </summary>
        static bool IsOperator(string token)
            => // Simple operators
            token is "==" or "!=" or "<>" or "<=" or ">=" or
                     "&&" or "||" or "!" or "(" or ")" or "," or "<" or "=" or ">" ||
            // Or-And, word-based operators
            token.ToLowerInvariant() is "and" or "or" or "not" or "is";
    }
}
