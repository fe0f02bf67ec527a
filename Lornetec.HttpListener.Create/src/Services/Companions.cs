using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Working out what printing a guided template along with another involves: which companions the
/// library can supply, what they ask, what they are filled with and what their copies are called.
/// </summary>
public static class Companions
{
    /// <summary>The companions a template declares, in their declared order, each with its template from the library or why there is none.</summary>
    public static IReadOnlyList<CompanionOffer> Of(ITemplateLibrary library, Template main)
    {
        // Companions with equal Order keep the order they were declared in.
        return [
            .. main.Companions.Select((declared, index) => (declared, index))
                .OrderBy(pair => pair.declared.Order)
                .ThenBy(pair => pair.index)
                .Select(pair => Resolve(library, pair.declared))
        ];
    }

    private static CompanionOffer Resolve(ITemplateLibrary library, TemplateCompanion declared)
    {
        Template? template = library.Find(declared.Template);
        if (template is not null)
            return new CompanionOffer(declared, template, null);

        // Versions existing while Find gives nothing means the template is known but retired.
        string why = library.Versions(declared.Template).Count > 0 ?
            declared.Label + " is retired from the template library." :
            declared.Label + " is not in the template library.";

        return new CompanionOffer(declared, null, why);
    }

    /// <summary>
    /// The questions a printed companion would leave blank: those with no default and no binding that are not
    /// answered, and that fill one of its slots or come with its clauses.
    /// </summary>
    public static IReadOnlyList<TemplateField> Unanswered(
        Template companion,
        Func<string, bool> answered,
        ITemplateLibrary? library = null
    )
    {
        Template printed = ClauseForm.Effective(companion, library);
        HashSet<string> clauseQuestions = ClauseQuestions(companion, printed);

        // Here a binding counts as filling the question whatever value it brings.
        return [
            .. printed.Fields
                .Where(field =>
                    field.Default is null
                    && field.Binding is null
                    && !answered(field.Id)
                    && (companion.Slots.Values.Any(slot => slot.Field == field.Id) || clauseQuestions.Contains(field.Id))
                )
        ];
    }

    // The questions the clauses add beyond what a companion's own template asks.
    private static HashSet<string> ClauseQuestions(Template companion, Template withClauses) =>
        withClauses.Fields.Select(field => field.Id).Except(companion.Fields.Select(field => field.Id)).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The questions to ask for a companion: those that fill one of its slots, drive its logic or come with
    /// its clauses, and that are asked for each copy of a repeatable companion, or else are not yet answered
    /// and not filled through a binding.
    /// </summary>
    public static IReadOnlyList<TemplateField> Asked(
        Template companion,
        TemplateCompanion declared,
        Func<string, bool> answered,
        IReadOnlyDictionary<string, string> prefilled,
        ITemplateLibrary? library = null
    )
    {
        Template printed = ClauseForm.Effective(companion, library);
        // Questions driving the logic or brought in by clauses are asked even when they fill no
        // slot.
        HashSet<string> used = TemplateLogicRules.UsedByLogic(companion).Concat(ClauseQuestions(companion, printed)).ToHashSet(StringComparer.Ordinal);

        // A per-copy question of a repeatable companion is asked even when the main document
        // answers it; any other question only when unanswered and either unbound or with an empty
        // prefilled value.
        return [
            .. printed.Fields
                .Where(field =>
                    (companion.Slots.Values.Any(slot => slot.Field == field.Id) || used.Contains(field.Id))
                    && (
                        (declared.Repeatable && declared.PerCopy.Contains(field.Id))
                        || (!answered(field.Id) && (field.Binding is null || string.IsNullOrEmpty(prefilled.GetValueOrDefault(field.Id))))
                    )
                )
        ];
    }

    /// <summary>
    /// What a declared companion would come to next to its main template: whether it can be printed, what it
    /// asks, what it leaves blank and which of its questions fill a slot.
    /// </summary>
    public static CompanionCheck Check(ITemplateLibrary library, Template main, TemplateCompanion declared)
    {
        CompanionOffer offer = Resolve(library, declared);
        // A question counts as answered when the main template declares it, whatever the main
        // document's answer turns out to be.
        HashSet<string> answeredByMain = main.Fields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
        Template? companion = offer.Template;

        // Every bound question gets a non-empty placeholder, so Asked treats each binding as
        // filled and never asks it here.
        IReadOnlyList<TemplateField> asked = companion is not null
            ? Asked(
                companion,
                declared,
                answeredByMain.Contains,
                ClauseForm.Effective(companion, library).Fields
                    .Where(field => field.Binding is not null)
                    .ToDictionary(field => field.Id, _ => "bound"),
                library
            )
            : [];

        // A per-copy question that fills no slot cannot make the copies differ.
        string? unslotted = companion is null
            ? null
            : declared.PerCopy.FirstOrDefault(id => !companion.Slots.Values.Any(slot => slot.Field == id));

        return new CompanionCheck
        {
            Template = declared.Template,
            Label = declared.Label,
            Name = companion?.Name,
            Problem = offer.SkippedBecause
                ?? (unslotted is null ? null : declared.Label + " prints no '" + unslotted + "', so its copies cannot be told apart by it."),
            LeavesBlank = companion is not null
                ? [.. Unanswered(companion, answeredByMain.Contains, library).Select(field => field.Label)]
                : [],
            Asks = [.. asked.Select(field => field.Label)],
            Questions = companion is not null
                ? [
                    .. companion.Fields
                        .Where(field => companion.Slots.Values.Any(slot => slot.Field == field.Id))
                        .Select(field => new CompanionQuestion(field.Id, field.Label))
                ]
                : [],
        };
    }

    /// <summary>
    /// The answers a companion is filled with: its prefilled answers (the last one for each question), then
    /// the main document's non-empty answers to the questions it shares, then the answers given for it.
    /// Only questions the companion declares are kept.
    /// </summary>
    public static Dictionary<string, string> AnswersFor(
        Template companion,
        IReadOnlyDictionary<string, string> main,
        IEnumerable<PrefilledAnswer> prefilled,
        IReadOnlyDictionary<string, string>? given = null
    )
    {
        HashSet<string> declared = companion.Fields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);

        // Later steps overwrite earlier ones, so the order prefilled, then main, then given sets
        // which answer wins.
        Dictionary<string, string> answers = prefilled
            .Where(answer => declared.Contains(answer.FieldId))
            .GroupBy(answer => answer.FieldId)
            .ToDictionary(group => group.Key, group => group.Last().Value);

        // An empty main answer never replaces a prefilled one.
        foreach ((string id, string value) in main)
            if (declared.Contains(id) && !string.IsNullOrEmpty(value))
                answers[id] = value;

        // A given answer overrides even when it is empty.
        foreach ((string id, string value) in given ?? new Dictionary<string, string>())
            if (declared.Contains(id))
                answers[id] = value;

        return answers;
    }

    /// <summary>Copies in order: shorter copy names first, then alphabetically, ignoring case.</summary>
    public static IOrderedEnumerable<T> InCopyOrder<T>(IEnumerable<T> copies, Func<T, string> copy)
    {
        return copies.OrderBy(item => copy(item).Length).ThenBy(item => copy(item), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The copy to suggest as the next one: what follows the last made, or `first` for the first.</summary>
    ///
    /// <remarks>
    /// What follows "3" is "4" and what follows "9" is "10"; a letter goes to the next letter, "z" to "aa".
    /// A suggestion already made is skipped; a copy with nothing to follow gives none.
    /// </remarks>
    public static string? NextCopy(IEnumerable<string> made, string first)
    {
        // Names are trimmed, blanks dropped and case ignored, so "b" and " B " count as one copy.
        HashSet<string> used = made.Select(copy => copy.Trim()).Where(copy => copy.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (used.Count == 0)
            return string.IsNullOrWhiteSpace(first) ? "A" : first.Trim();

        // The last copy in copy order is the longest, then the alphabetically last: from "A", "B"
        // and "AA" this is "AA", which suggests "AB".
        string? previous = InCopyOrder(used, copy => copy).Last();
        // Each pass skips one copy already made, so the chain ends within used.Count + 1 steps,
        // either with a free name or with null.
        for (int step = 0; step <= used.Count; step++)
        {
            string? next = Following(previous);
            if (next is null || !used.Contains(next))
                return next;
            previous = next;
        }

        return null;
    }

    private static string? Following(string copy)
    {
        // A trailing run of up to two letters follows by the next letter and carries, each letter
        // keeping its case: "b" is "c", "z" is "aa" and "AZ" is "BA".
        int letters = copy.Length - copy.Reverse().TakeWhile(char.IsAsciiLetter).Count();
        if (letters < copy.Length && copy.Length - letters <= 2)
        {
            char[] chars = copy.ToCharArray();
            for (int index = chars.Length - 1; index >= letters; index--)
            {
                (char first, char last) = char.IsAsciiLetterUpper(chars[index]) ? ('A', 'Z') : ('a', 'z');
                if (chars[index] != last)
                {
                    chars[index]++;
                    return new string(chars);
                }
                chars[index] = first;
            }

            // Every letter wrapped, so a letter in the case of the run's first letter is put in
            // front: "z" gives "aa", "ZZ" gives "AAA", "9Z" gives "9AA".
            return copy[..letters] + (char.IsAsciiLetterUpper(copy[letters]) ? 'A' : 'a') + new string(chars[letters..]);
        }

        int digits = copy.Length - copy.Reverse().TakeWhile(char.IsAsciiDigit).Count();
        if (digits >= copy.Length)
            return null;

        string numeral = copy[digits..];
        // Eighteen nines plus one still fits a ulong, so Parse and the addition cannot overflow;
        // longer numerals give no suggestion.
        if (numeral.Length > 18)
            return null;

        string count = (ulong.Parse(numeral, System.Globalization.CultureInfo.InvariantCulture) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Padding keeps leading zeros: "07" gives "08", "09" gives "10" and "99" gives "100".
        return copy[..digits] + count.PadLeft(numeral.Length, '0');
    }

    /// <summary>
    /// A short digest of the non-empty answers the main document gives to the questions a companion declares.
    /// </summary>
    /// <remarks>
    /// The answers are sorted by question, so the same answers give the same digest whatever the order they
    /// came in.
    /// </remarks>
    public static string Digest(Template companion, IReadOnlyDictionary<string, string> main)
    {
        HashSet<string> declared = companion.Fields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);

        // Pairs are serialized as two-item arrays after an ordinal sort by question, so the JSON
        // text depends only on the answers.
        string canonical = JsonSerializer.Serialize(
            main.Where(answer => declared.Contains(answer.Key) && !string.IsNullOrEmpty(answer.Value))
                .OrderBy(answer => answer.Key, StringComparer.Ordinal)
                .Select(answer => (string[])[answer.Key, CanonicalValue(answer.Key, answer.Value)])
        );

        // Only the first 16 hex characters of the SHA-256, that is 64 bits, are kept.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..16];

        // A list answer is rewritten from its items, so a different separator or brackets give the same digest.
        string CanonicalValue(string fieldId, string value)
        {
            TemplateField? field = companion.Field(fieldId);
            return field?.Type == "list" ? ListAnswers.ToAnswer(ListAnswers.Items(value)) : value;
        }
    }

    /// <summary>
    /// A copy's file name, from the main document's file name, the companion's label and its copy.
    /// </summary>
    ///
    /// <remarks>
    /// "Fee Agreement.docx", "Engagement Summary" and copy "B" give "Fee Agreement - Engagement Summary B.docx",
    /// made fit for filing.
    /// </remarks>
    public static string FileName(string mainFileName, string label, string? copy = null) =>
        Filing.FilingName($"{Filing.StemOf(mainFileName)} - {label}{(string.IsNullOrEmpty(copy) ? string.Empty : " " + copy)}.docx");

    /// <summary>
    /// Whether a companion needs the document's page setup: it says so in `AlsoRequires`, or in `Requires`,
    /// or, when it states no requirements, its Word template does.
    /// </summary>
    public static bool NeedsPageSetup(Template companion)
    {
        // Requires is read only when AlsoRequires lacks "pageSetup", and the Word template only
        // when Requires is null; an empty Requires means no page setup.
        IEnumerable<string> requires = companion.AlsoRequires.Contains("pageSetup") ? companion.AlsoRequires : companion.Requires ?? TemplateRequirements.OfFile(companion.WordTemplatePath);

        return requires.Contains("pageSetup");
    }
}
