using System.Text.RegularExpressions;

namespace Lornetec;

/// <summary>
/// Patterns for the clause expression language: count-based plural and conditional
/// expressions, date tokens, identifiers, quoted "Then" clauses and trimmed word phrases.
/// </summary>
public static partial class ClauseSelection
{
    /// <summary>Matches "date" anywhere, or "today" as a whole word.</summary>
    [GeneratedRegex(@"date|\btoday\b", RegexOptions.IgnoreCase)]
    internal static partial Regex DateOrTodayRegex();

    /// <summary>Matches an identifier: a letter or underscore followed by word characters.</summary>
    [GeneratedRegex(@"[A-Za-z_][\w]*")]
    internal static partial Regex IdentifierRegex();

    /// <summary>Matches Plural(count(Name), 'one', 'many').</summary>
    [GeneratedRegex("\\bPlural\\s*\\(\\s*count\\s*\\(\\s*(?<list>\\w+)\\s*\\)\\s*,\\s*['\"](?<one>[^'\"]*)['\"]\\s*,\\s*['\"](?<many>[^'\"]*)['\"]", RegexOptions.IgnoreCase)]
    internal static partial Regex PluralCallRegex();

    /// <summary>Matches When(count(Name) OP N, then, else) with OP in {&gt;=, &lt;=, &gt;, &lt;, =}.</summary>
    [GeneratedRegex("\\bWhen\\s*\\(\\s*count\\s*\\(\\s*(?<list>\\w+)\\s*\\)\\s*(?<op>>=|<=|>|<|=)\\s*(?<n>\\d+)\\s*,\\s*(?<then>[^,()]+?)\\s*,\\s*(?<else>[^,()]+?)\\s*\\)", RegexOptions.IgnoreCase)]
    internal static partial Regex WhenCallRegex();

    /// <summary>Matches Then "text".</summary>
    [GeneratedRegex("\\bThen\\s+\"(?<then>[^\"]*)\"", RegexOptions.IgnoreCase)]
    internal static partial Regex ThenClauseRegex();

    /// <summary>Captures the words of a phrase, dropping leading and trailing non-word characters.</summary>
    [GeneratedRegex(@"^\W*(?<words>[A-Za-z][A-Za-z0-9 ]*?)\W*$")]
    internal static partial Regex WordPhraseRegex();
}
