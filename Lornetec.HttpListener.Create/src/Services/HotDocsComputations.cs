/*
 * Turns one HotDocs computation script into a TemplateCompute, returning null when nothing fits.
 * Read collapses the whitespace and tests the whole text against a fixed series of shapes in
 * order, and the first shape that yields a result wins. Conditional choices go to Chosen.
 * Multi-line RESULT joins go to JoinedWhenAnswered, which gets the raw script. Date offsets go to
 * Dated. Every answer a script mentions is looked up in the caller's name-to-type map, and a shape
 * is accepted only when each answer has the kind that shape needs. Some shapes end the search as
 * soon as their pattern matches, even if the type check then fails.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services
{
    /// <summary>
    /// Reads the HotDocs computed-value grammar into a portable <see cref="TemplateCompute"/>.
    ///
    /// The forms read are a count of a list, a number format, a multiple choice or Yes/No
    /// answer deciding the result, text short answers joined with something between them,
    /// a date moved by a number of days, weeks, months or years, a product, a difference and
    /// a sum. Anything outside that vocabulary reads as nothing.
    /// </summary>
    public static partial class HotDocsComputations
    {
        /// <summary>
        /// Reads <paramref name="script"/> against the types its answers are known by.
        /// </summary>
        public static TemplateCompute? Read(
            string script,
            IReadOnlyDictionary<string, string> types)
        {
            // Runs of whitespace, line breaks included, become one space, so the single-line
            // patterns below can rely on single spaces. JoinedWhenAnswered still receives the raw
            // script because it needs the line breaks.
            var text = Spaces().Replace(script, " ").Trim();

            if (text.Length == 0)
            {
                return null;
            }

            // The lookup ignores case but returns the map's own spelling of the key, so the
            // ordinal comparisons in Chosen and JoinedWhenAnswered compare canonical names. It
            // gives null when no answer has that name.
            string? named(string part) =>
                types.Keys.FirstOrDefault(name =>
                    string.Equals(name, part.Trim(), StringComparison.OrdinalIgnoreCase));
            // Indexing cannot miss, because any non-null name here comes from named and so is a
            // key. The kind strings are compared exactly, case included.
            bool isOf(string? name, params string[] kinds) =>
                name is not null && kinds.Contains(types[name]);

            var counted = Counted().Match(text);

            if (counted is { Success: true })
            {
                var list = named(counted.Groups["l"].Value);
                // Once the COUNT pattern matches, the result is decided here: an answer that is
                // not a list yields null instead of trying later shapes.
                return list is not null && isOf(list, "list")
                    ? new TemplateCompute { Count = list }
                    : null;
            }

            var format = NumberFormat().Match(text);

            if (format is { Success: true })
            {
                var amount = named(format.Groups["n"].Value);
                // Example: FORMAT(Total, "9,999.00") gives Grouped true and Decimals 2, the length
                // of the captured zeros. "9999" gives false and 0.
                return amount is not null && isOf(amount, "number")
                    ? new TemplateCompute
                    {
                        Formatted = amount,
                        Grouped = format.Groups["g"].Success,
                        Decimals = format.Groups["d"].Length
                    }
                    : null;
            }

            // The keyword check is case-sensitive. When Chosen rejects the script, reading goes on
            // with the later shapes.
            if (text.StartsWith("IF ", StringComparison.Ordinal))
            {
                var chosen = Chosen(text, named, isOf);

                if (chosen is not null)
                {
                    return chosen;
                }
            }

            // This gets the raw script, not the flattened text, because it works line by line.
            var joined = JoinedWhenAnswered(script, named, isOf);

            if (joined is not null)
            {
                return joined;
            }

            var firstOfMonth = FirstOfMonth().Match(text);

            if (firstOfMonth is { Success: true } &&
                string.Equals(
                    firstOfMonth.Groups["m"].Value.Trim(),
                    firstOfMonth.Groups["y"].Value.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                // Dated's result is returned as it is, so an inner expression that is not a date
                // offset ends with null. Example: DATE OF(1, MONTH OF(Start + 1 MONTH), YEAR
                // OF(Start + 1 MONTH)) gives Date Start, Add 1, Unit months and FirstOfMonth true.
                return Dated(firstOfMonth.Groups["m"].Value, firstOfMonth: true, named, isOf);
            }

            // The date offset is tried before the difference below, so "Start - 3 DAYS" reads as a
            // date offset, not a subtraction.
            var dated = Dated(text, firstOfMonth: false, named, isOf);

            if (dated is not null)
            {
                return dated;
            }

            var product = Product().Match(text);

            if (product is { Success: true })
            {
                var a = product.Groups["a"].Value;
                var b = product.Groups["b"].Value;
                var amount = named(a);
                // Whichever side names an answer becomes the multiplier, with the left side taking
                // precedence: "Fee * 1.5" and "1.5 * Fee" both give Multiply Fee, By 1.5. If the
                // left side names an answer of the wrong kind, the right side is never consulted.
                var multiplier = amount is not null ? amount : named(b);
                var by = amount is not null ? b : a;

                // With AllowDecimalPoint alone, only plain digits with an optional point parse, so
                // a sign or thousands separator in the factor makes the result null.
                return multiplier is not null &&
                    isOf(multiplier, "money", "number") &&
                    decimal.TryParse(by.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var factor)
                    ? new TemplateCompute { Multiply = multiplier, By = factor }
                    : null;
            }

            // The text must split into exactly two sides around a spaced minus, both money
            // answers. Their order is kept, first the total and then what is taken from it.
            var parts = text.Split(" - ");

            if (parts is [var from, var take] &&
                named(from) is { } total &&
                named(take) is { } taken &&
                isOf(total, "money") &&
                isOf(taken, "money"))
            {
                return new TemplateCompute { Subtract = [total, taken] };
            }

            var sums = Plus().Split(text);
            var sumNames = sums.Select(named).ToList();

            // An unknown part maps to null and fails isOf, so every part must be a money answer.
            // Example: "Fee + Tax + Costs" gives a Sum of all three.
            if (sums.Length > 1 && sumNames.All(name => isOf(name, "money")))
            {
                return new TemplateCompute { Sum = [.. sumNames.OfType<string>()] };
            }

            // Text joins alternate answer, quoted literal, answer, so the part count is odd and at
            // least three. Example: First + " " + Last splits into First, a quoted space and Last,
            // giving Join [First, Last] with Separator " ".
            if (sums.Length >= 3 && sums.Length % 2 == 1)
            {
                var texts = sums.Where((_, i) => i % 2 == 0).Select(named).ToList();
                var quoted = sums
                    .Where((_, i) => i % 2 == 1)
                    .Select(part => Quoted().Match(part.Trim()))
                    .ToList();

                // Every literal must be the same, so First + ", " + Middle + " " + Last is
                // rejected.
                if (texts.All(name => isOf(name, "text")) &&
                    quoted.All(match => match.Success) &&
                    quoted.Select(match => match.Groups[1].Value).Distinct(StringComparer.Ordinal).Count() == 1)
                {
                    return new TemplateCompute
                    {
                        Join = [.. texts.OfType<string>()],
                        Separator = quoted[0].Groups[1].Value
                    };
                }
            }

            return null;
        }

        // "IF <answer> [= "<case>"] "<piece>" [ELSE IF <answer> …] [ELSE "<piece>"] END IF",
        // every alternative asking about the same answer.
        static TemplateCompute? Chosen(
            string text,
            Func<string, string?> named,
            Func<string?, string[], bool> isOf)
        {
            // rows collects one entry per branch in source order, and on holds the single answer
            // that every branch must test.
            var rows = new List<TemplateComputeRow>();
            string? on = null;

            while (true)
            {
                var branch = Branch().Match(text);

                if (branch is not { Success: true })
                {
                    break;
                }

                var name = named(branch.Groups["v"].Value);

                // The second and later branches must name the same answer as the first, compared
                // by canonical name.
                if (name is null || (on is not null && !string.Equals(on, name, StringComparison.Ordinal)))
                {
                    return null;
                }

                on = name;

                string equalTo;

                // An enum answer needs a quoted case, which VbaPatterns.CodeOf turns into the
                // stored value. A Yes/No answer must have no case. Any other pairing rejects the
                // whole script.
                if (branch.Groups["x"].Success && isOf(name, ["enum"]))
                {
                    equalTo = VbaPatterns.CodeOf(branch.Groups["x"].Value);
                }
                else if (!branch.Groups["x"].Success && isOf(name, ["bool"]))
                {
                    // A bare Yes/No answer is the case of it being Yes.
                    equalTo = "Yes";
                }
                else
                {
                    return null;
                }

                var value = branch.Groups["w"];

                // A branch whose piece is empty or only spaces rejects the whole script.
                if (value.Value.Trim().Length == 0)
                {
                    return null;
                }

                rows.Add(new TemplateComputeRow { EqualTo = equalTo, Value = value.Value });

                // rest holds everything after this branch's piece.
                text = branch.Groups["rest"].Value.Trim();

                // An ELSE IF goes on as the next branch.
                if (text.StartsWith("ELSE IF ", StringComparison.Ordinal))
                {
                    // Only "ELSE " is cut, which leaves "IF …" for the next Branch match. A plain
                    // ELSE or END IF fails that match and ends the loop.
                    text = text["ELSE ".Length..];
                }
            }

            if (on is null || rows.Count == 0)
            {
                return null;
            }

            // What remains must be either ELSE "piece" END IF or exactly END IF. Any other
            // leftover text rejects the script.
            var otherwise = Otherwise().Match(text);

            if (otherwise is { Success: true })
            {
                if (otherwise.Groups["w"].Value.Trim().Length > 0)
                {
                    // The ELSE piece becomes the default row, with no EqualTo, placed first. An
                    // empty ELSE piece is dropped as if there were no ELSE.
                    rows.Insert(0, new TemplateComputeRow { Value = otherwise.Groups["w"].Value });
                }
            }
            else if (text != "END IF")
            {
                return null;
            }

            // Rows are tried in order, so a code repeated among them could never be reached.
            var distinct = rows.Where(row => row.EqualTo is not null).Select(row => row.EqualTo).ToList();

            // Example: a Yes/No answer tested in two branches gives "Yes" twice and is rejected.
            if (distinct.Distinct(StringComparer.Ordinal).Count() != distinct.Count)
            {
                return null;
            }

            return new TemplateCompute { Lookup = on, Table = rows };
        }

        // A first text answer, optionally behind "RESULT + ", then one line per further text
        // answer, "RESULT + "<separator>" + <answer>", each optionally inside
        // "IF ANSWERED(<answer>)" … "END IF", all with the same separator.
        static TemplateCompute? JoinedWhenAnswered(
            string script,
            Func<string, string?> named,
            Func<string?, string[], bool> isOf)
        {
            // Each line is collapsed and trimmed, and blank lines and lines starting with // are
            // skipped, so comments may sit between the steps.
            var lines = script.Split('\n')
                .Select(line => Spaces().Replace(line, " ").Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("//", StringComparison.Ordinal))
                .ToList();

            if (lines.Count < 2)
            {
                return null;
            }

            // The first line carries no separator: "Street" and "RESULT + Street" both start the
            // join.
            var first = named(lines[0].StartsWith("RESULT + ", StringComparison.Ordinal)
                ? lines[0]["RESULT + ".Length..]
                : lines[0]);

            if (first is null || !isOf(first, ["text"]))
            {
                return null;
            }

            var join = new List<string> { first };
            string? separator = null;

            for (var i = 1; i < lines.Count; i++)
            {
                string? when = null;
                var guard = WhenAnswered().Match(lines[i]);

                if (guard is { Success: true })
                {
                    when = named(guard.Groups["v"].Value);

                    // A guard spans three lines: IF ANSWERED, the piece, and END IF two lines
                    // later. Here i moves to the piece line, and it moves past END IF once the
                    // piece is read.
                    if (when is null || i + 2 >= lines.Count || lines[i + 2] != "END IF")
                    {
                        return null;
                    }

                    i++;
                }

                var add = Piece().Match(lines[i]);

                if (add is not { Success: true })
                {
                    return null;
                }

                var name = named(add.Groups["v"].Value);

                // Example: Street, then IF ANSWERED(City), RESULT + ", " + City, END IF gives Join
                // [Street, City] with Separator ", ". A guard on City around a line adding State
                // is rejected.
                if (name is null ||
                    !isOf(name, ["text"]) ||
                    (when is not null && !string.Equals(when, name, StringComparison.Ordinal)) ||
                    (separator is not null && separator != add.Groups["s"].Value))
                {
                    return null;
                }

                separator = add.Groups["s"].Value;
                join.Add(name);

                if (when is not null)
                {
                    i++;
                }
            }

            return separator is null
                ? null
                : new TemplateCompute { Join = join, Separator = separator };
        }

        /// <summary>
        /// The list name may not contain parentheses or quotes, so nested calls are not read as a
        /// count.
        /// </summary>
        [GeneratedRegex(@"^COUNT\((?<l>[^()""]+)\)$")]
        private static partial Regex Counted();

        // "9999" or "9,999", optionally with a point and up to six decimals.
        [GeneratedRegex(
            @"^FORMAT\((?<n>[^(),""]+),\s*""9(?<g>,)?999(?:\.(?<d>0{1,6}))?""\s*\)$")]
        private static partial Regex NumberFormat();

        // "IF <answer> ["="<case>"] "<piece>" [ELSE IF …] ["ELSE <piece>"] END IF": nested
        // ELSE IFs are one expression.
        [GeneratedRegex(@"^IF (?<v>[^=""]+?)(?:\s*=\s*""(?<x>[^""]*)"")?\s+""(?<w>[^""]*)""\s*(?<rest>.*)$")]
        private static partial Regex Branch();

        /// <summary>
        /// This is matched against what remains after the last branch, and its piece may be empty.
        /// </summary>
        [GeneratedRegex(@"^ELSE\s+""(?<w>[^""]*)""\s*END IF$")]
        private static partial Regex Otherwise();

        [GeneratedRegex(@"^IF ANSWERED\((?<v>[^()]+)\)$")]
        private static partial Regex WhenAnswered();

        /// <summary>
        /// The added answer cannot contain quotes or plus signs, so each line adds exactly one
        /// answer. The exact single spaces hold because lines are collapsed first.
        /// </summary>
        [GeneratedRegex(@"^RESULT \+ ""(?<s>[^""]*)"" \+ (?<v>[^""+]+)$")]
        private static partial Regex Piece();

        [GeneratedRegex(@"\s+")]
        private static partial Regex Spaces();

        // The first day of the month of a date answer.
        [GeneratedRegex(
            @"^DATE OF\(\s*1\s*,\s*MONTH OF\((?<m>[^()]+)\)\s*,\s*YEAR OF\((?<y>[^()]+)\)\s*\)$")]
        private static partial Regex FirstOfMonth();

        /// <summary>
        /// The pattern needs one to four digits and a unit in capitals, singular or plural. The
        /// answer part excludes operators, quotes and parentheses, so nested expressions fail.
        /// </summary>
        [GeneratedRegex(@"^(?<d>[^+\-*""()]+?)\s*(?<s>[+-])\s*(?<n>\d{1,4})\s+(?<u>DAYS?|WEEKS?|MONTHS?|YEARS?)$")]
        private static partial Regex DatePlus();

        /// <summary>
        /// Parentheses or quotes anywhere, or a second asterisk on the right, reject the product.
        /// </summary>
        [GeneratedRegex(@"^(?<a>[^*""()]+?)\s*\*\s*(?<b>[^*""()]+)$")]
        private static partial Regex Product();

        /// <summary>
        /// Whitespace is required on both sides, matching how the collapsed text spaces its
        /// operators.
        /// </summary>
        [GeneratedRegex(@"\s\+\s")]
        private static partial Regex Plus();

        /// <summary>
        /// Group 1 is the literal's content without its quotes.
        /// </summary>
        [GeneratedRegex(@"^""([^""]*)""$")]
        private static partial Regex Quoted();

        static TemplateCompute? Dated(
            string expression,
            bool firstOfMonth,
            Func<string, string?> named,
            Func<string?, string[], bool> isOf)
        {
            var plus = DatePlus().Match(expression.Trim());

            if (plus is not { Success: true })
            {
                return null;
            }

            var date = named(plus.Groups["d"].Value);

            if (date is null || !isOf(date, ["date"]))
            {
                return null;
            }

            // TrimEnd drops the plural S, so DAYS and DAY both map to days. The pattern allows
            // only these four units, so the default arm covers YEAR.
            var unit = plus.Groups["u"].Value.ToUpperInvariant().TrimEnd('S') switch
            {
                "DAY" => "days",
                "WEEK" => "weeks",
                "MONTH" => "months",
                _ => "years"
            };
            // At most four digits are captured, so the parse cannot overflow. A minus sign negates
            // the amount: "Due - 10 DAYS" gives Add -10, Unit days.
            var amount = int.Parse(plus.Groups["n"].Value, CultureInfo.InvariantCulture);

            return new TemplateCompute
            {
                Date = date,
                Add = plus.Groups["s"].Value == "-" ? -amount : amount,
                Unit = unit,
                FirstOfMonth = firstOfMonth
            };
        }
    }
}
