using System.Globalization;
using System.Text;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The inputs a form is tried with: a typical answer for every question, and around those answers the cases that push
/// each question to its limits.
/// </summary>
public static class TemplateGateEdges
{
   /// <summary>
   /// The most cases a matrix holds; any beyond it are only counted as left out.
   /// </summary>
   public const int MostCases = 40;

   /// <summary>
   /// Choices tried alone and all together rather than every subset, and no more than this many of them one at a time.
   /// </summary>
   public const int OptionsPerChoice = 8;

   /// <summary>
   /// The most items a list is filled with, whatever the list would allow.
   /// </summary>
   public const int MostListItems = 20;

   /// <summary>
   /// How long every long-text answer runs in the long case.
   /// </summary>
   public const int LongTextLength = 2000;

   /// <summary>
   /// How long every other text answer runs in the long case, and about how often a long text starts a new paragraph.
   /// </summary>
   public const int LongLineLength = 400;

   /// <summary>
   /// Characters that need care in a document: an apostrophe, an ampersand, quotation marks, angle brackets, a dash,
   /// a percentage, an accent and a fraction.
   /// </summary>
   public const string OddCharacters = "O'Brien & Sons \"Pty\" <Ltd> — 50% café ½";

   /// <summary>
   /// The part of <see cref="OddCharacters"/> after the apostrophe, which the printed document is expected to hold
   /// exactly as typed.
   /// </summary>
   public const string OddCharactersPrinted = "Brien & Sons \"Pty\" <Ltd> — 50% café ½";

   private const string Yes = "Yes";
   private const string No = "No";

   private static readonly HashSet<string> TextTypes =
   [
      "text",
      "longText",
      "address",
      "person",
      "party",
      "partyList",
      "court",
      "matterRef",
   ];

   private static readonly JsonSerializerOptions Json = new();

   /// <summary>
   /// Last days of months, a leap day among them.
   /// </summary>
   public static readonly IReadOnlyList<DateOnly> MonthEnds =
   [
      new(2026, 12, 31), new(2027, 1, 31), new(2027, 4, 30), new(2028, 2, 29),
   ];

   /// <summary>
   /// Computed questions never count as text, whatever their type.
   /// </summary>
   public static bool IsText(TemplateField field) => field.Compute == null && TextTypes.Contains(field.Type);

   /// <summary>
   /// One typical answer for every question a draft carries an answer to, keyed by the question's id.
   /// </summary>
   /// <remarks>
   /// Computed questions are left out: they have no answer to type, so they stay out of the cases
   /// <see cref="TemplateGateEdges.For"/> builds as well.
   /// </remarks>
   public static Dictionary<string, string> Typical(Template form, ITemplateLibrary? library = null) =>
      Typical(form, library, Sample);

   /// <summary>
   /// <see cref="Typical(Template, ITemplateLibrary)"/> with the text answers supplied by <paramref name="text"/>, which
   /// is given the question and, inside a list, the item's number.
   /// </summary>
   /// <remarks>
   /// The list counts from one as a person does, so a number says which item a text answer belongs to when the same
   /// label sits on several lines.
   /// </remarks>
   public static Dictionary<string, string> Typical(Template form, ITemplateLibrary? library,
      Func<TemplateField, int?, string> text)
   {
      var effective = ClauseForm.Effective(form, library);
      var typical = new Dictionary<string, string>(StringComparer.Ordinal);

      // Recorded questions get a typical answer here even though For doesn't walk them, so every
      // case carries that answer unchanged.
      foreach (var field in effective.Fields.Where(field => field.Compute == null))
      {
         typical[field.Id] = TypicalOf(form, field, library, text);
      }

      return typical;
   }

   /// <summary>
   /// What a text answer is when nothing supplies the words: its label, and for a text question inside a list the
   /// item's number, so the same label on two items isn't the same value twice.
   /// </summary>
   private static string Sample(TemplateField field, int? item) =>
      "Sample " + field.Label.ToLowerInvariant() + (item is { } number && IsText(field) ? $" {number}" : "");

   private static string TypicalOf(Template form, TemplateField field, ITemplateLibrary? library,
      Func<TemplateField, int?, string> text, int? item = null)
   {
      if (library != null)
      {
         // This takes the first migration, in the order Versions gives, that comes from a later
         // version, targets this question and applies to forms older than its Before, which this
         // form is. Its first mapped key becomes the answer, so the typical answer is one the
         // migration has an entry for.
         var migration = library.Versions(form.Id).Where(version => version > form.Version)
            .SelectMany(version => library.Find(form.Id, version)?.Migrations ?? [])
            .FirstOrDefault(migration => migration.Field == field.Id && migration.Before > form.Version);

         // A migration with an empty map falls through to the type's usual answer.
         if (migration != null && migration.Map.Count > 0)
         {
            return migration.Map.Keys.First();
         }
      }

      // Enums fall back to their first option and then to "", and bools to Yes. The date shares
      // the "d MMMM yyyy" shape of the month-end cases.
      return field.Type switch
      {
         "enum" => field.Default ?? (field.Options.Count > 0 ? field.Options[0].Code : ""),
         "bool" => field.Default ?? Yes,
         "date" => "6 October 2026",
         "money" => "$12,500",
         "number" => "12",

         "list" => ListOf(field, TypicalItems(field),
            (question, number) => TypicalOf(form, question, library, text, number)),

         "clauses" => Clauses(field.Options.Take(field.Max ?? field.Options.Count).Select(option => option.Code)),

         _ => text(field, item),
      };
   }

   /// <summary>
   /// How many items a typical list holds: its minimum but at least two, capped at its maximum.
   /// </summary>
   private static int TypicalItems(TemplateField list) =>
      Math.Min(list.Max ?? int.MaxValue, Math.Max(2, list.Min ?? 0));

   /// <summary>
   /// Items are keyed item1 to itemN, and computed questions inside the list get no value.
   /// </summary>
   private static string ListOf(TemplateField list, int count, Func<TemplateField, int, string> answer) =>
      ListAnswers.ToAnswer(Enumerable.Range(1, count)
         .Select(item => new ListAnswerItem($"item{item}",
            list.Fields.Where(question => question.Compute == null).ToDictionary(question => question.Id,
               question => answer(question, item), StringComparer.Ordinal))));

   /// <summary>
   /// The answer is a JSON array of the codes, for example ["a","b"].
   /// </summary>
   private static string Clauses(IEnumerable<string> codes) => JsonSerializer.Serialize(codes.ToArray(), Json);

   /// <summary>
   /// The cases around the typical answers: those that change the whole form first, then every case of the questions
   /// about people, then the other questions' cases taken one question at a time in turn, at most
   /// <see cref="MostCases"/> of them and none twice.
   /// </summary>
   public static TemplateEdgeMatrix For(Template effective, IReadOnlyDictionary<string, string> typical)
   {
      // Computed and recorded questions are not walked.
      var fields = effective.Fields.Where(field => field.Compute == null && !field.IsRecorded).ToList();

      // Cases that change the whole form come first.
      var dimensions = EveryForm(fields, typical).ToList();

      // Each question's own cases, one queue per question so they can be taken in turn across the questions.
      var perField = fields.Select(field => new Queue<TemplateEdgeCase>(Around(field, typical))).ToList();
      var queues = perField.Where(queue => queue.Count > 0).ToList();

      // Seeding with the typical answers drops any case that changes nothing, such as a clauses
      // "all" case that picks the same options the typical answer already does.
      var seen = new HashSet<string>(StringComparer.Ordinal) { Canonical(typical) };
      var cases = new List<TemplateEdgeCase>();
      var leftOut = 0;

      void Add(TemplateEdgeCase candidate)
      {
         // A duplicate is dropped before the cap is checked, so leftOut counts only distinct cases
         // that missed the cap.
         if (!seen.Add(Canonical(candidate.Answers)))
         {
            return;
         }

         if (cases.Count < MostCases)
         {
            cases.Add(candidate);
         }
         else
         {
            leftOut++;
         }
      }

      foreach (var dimension in dimensions)
      {
         Add(dimension);
      }

      // Questions about people are taken whole before the round over the rest.
      foreach (var queue in fields.Zip(perField).Where(pair => pair.First.People != null).Select(pair => pair.Second))
      {
         // These queues are the same objects the round below walks, so draining them here leaves
         // them empty there, and no case of a question about people is taken twice.
         while (queue.Count > 0)
         {
            Add(queue.Dequeue());
         }
      }

      // Each pass takes one case per question, so under the cap every remaining question gets its
      // first case before any question gets its second.
      while (queues.Any(queue => queue.Count > 0))
      {
         foreach (var queue in queues.Where(queue => queue.Count > 0))
         {
            Add(queue.Dequeue());
         }
      }

      return new TemplateEdgeMatrix(cases, leftOut);
   }

   private static IEnumerable<TemplateEdgeCase> EveryForm(List<TemplateField> fields, IReadOnlyDictionary<string, string> typical)
   {
      yield return new TemplateEdgeCase("empty", "Every optional question left empty",
         "What a lawyer who answers only what they must gets.",
         With(typical, fields, Emptied));

      // Text cases only where some question, or some question in a list, takes text.
      if (fields.Any(field => IsText(field) || ItemQuestions(field).Any(IsText)))
      {
         // Long-text questions also get a line break and a tab.
         yield return new TemplateEdgeCase("odd", "Odd characters",
            $"Every text answer is {OddCharacters}.",
            WithText(typical, fields,
               question => question.Type == "longText"
                  ? OddCharacters + "\nSecond line\twith a tab"
                  : OddCharacters),
            OddCharactersPrinted);

         yield return new TemplateEdgeCase("long", "Long text",
            $"Every text answer runs to {LongLineLength} characters, and every long one to {LongTextLength}.",
            WithText(typical, fields,
               question => Long(question.Type == "longText" ? LongTextLength : LongLineLength,
                  question.Type == "longText")));
      }

      // Date cases only where some question takes a date: every month end in turn.
      if (fields.Any(field => field.Type == "date" || ItemQuestions(field).Any(question => question.Type == "date")))
      {
         foreach (var end in MonthEnds)
         {
            // Rendered in the typical date's shape, for example "29 February 2028", with the id
            // date-2028-02-29.
            var rendered = end.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
            yield return new TemplateEdgeCase($"date-{end:yyyy-MM-dd}", "Dates on " + rendered,
               "Every date answer is the last day of a month.",
               WithDates(typical, fields, rendered));
         }
      }
   }

   private static IEnumerable<TemplateEdgeCase> Around(TemplateField field, IReadOnlyDictionary<string, string> typical)
   {
      var given = typical.GetValueOrDefault(field.Id) ?? "";

      switch (field.Type)
      {
         case "enum":
            // Take runs before Where, so when the typical option is among the first
            // OptionsPerChoice, only seven cases come out.
            foreach (var option in field.Options.Take(OptionsPerChoice).Where(option => option.Code != given))
            {
               yield return Replacement(typical, field, option.Code, $"{field.Label}: {option.Label}",
                  option.Code);
            }

            break;

         case "bool":
            // Any answer other than No flips to No, so the usual Yes gets a No case. The case id
            // uses the lowercase word.
            var other = given == No ? Yes : No;
            yield return Replacement(typical, field, other.ToLowerInvariant(), $"{field.Label}: {other}", other);
            break;

         case "list":
            // With no Min, the floor is 1 for a required list and 0 otherwise.
            var floor = field.Min ?? (field.Required ? 1 : 0);
            // Capped at Max and at MostListItems but never below floor: Min 25 gives 25, Max 5
            // gives 5, and no Max gives 20.
            var most = Math.Max(floor, Math.Min(field.Max ?? MostListItems, MostListItems));
            var item = field.Item ?? "item";

            // A floor of 0 gives an empty answer rather than a list with no items.
            yield return Replacement(typical, field, $"fewest-{floor}", $"{field.Label}: {Count(floor, item)}",
               floor == 0 ? "" : ListOf(field, floor, ItemAnswer(given)));

            yield return Replacement(typical, field, $"most-{most}", $"{field.Label}: {Count(most, item)}",
               ListOf(field, most, ItemAnswer(given)));

            break;

         case "clauses":
            var codes = field.Options.Select(option => option.Code).ToList();

            // The none case is offered only to an optional question whose Min, if it has one, is
            // at most 1.
            if (!field.Required && (field.Min ?? 0) <= 1)
            {
               yield return Replacement(typical, field, "none", $"{field.Label}: none", "");
            }

            yield return Replacement(typical, field, "all", $"{field.Label}: every one offered",
               Clauses(codes.Take(field.Max ?? codes.Count)));

            // A Min above 1, where no Min counts as 1, puts a single clause below the minimum, so
            // the one-at-a-time cases are skipped.
            if ((field.Min ?? 1) > 1)
            {
               break;
            }

            foreach (var option in field.Options.Take(OptionsPerChoice))
            {
               yield return Replacement(typical, field, option.Code,
                  $"{field.Label}: {option.Label} alone",
                  Clauses(new[] { option.Code }));
            }

            break;
      }
   }

   /// <summary>
   /// The typical answers with one question's answer changed, named after the question and <paramref name="id"/>.
   /// </summary>
   private static TemplateEdgeCase Replacement(IReadOnlyDictionary<string, string> typical, TemplateField question,
      string id, string subject, string value) =>
      new TemplateEdgeCase(question.Id + "=" + id, subject, "The typical answers, with “" + question.Label + "” changed.",
         new Dictionary<string, string>(typical, StringComparer.Ordinal) { [question.Id] = value });

   private static string Count(int count, string item) => count == 1 ? "1 " + item.ToLowerInvariant() : $"{count} {item.ToLowerInvariant()}s";

   /// <summary>
   /// Answers for a list's items taken question by question from the first typical item, with the item's number after
   /// every text answer.
   /// </summary>
   private static Func<TemplateField, int, string> ItemAnswer(string typicalList)
   {
      var first = ListAnswers.Items(typicalList).FirstOrDefault();

      // Falls back to a sample when the typical list has no first item or lacks the question. The
      // number keeps text answers apart across items: item 3 of "Sample name" is "Sample name 3".
      return (question, item) => (first?.Values.GetValueOrDefault(question.Id) ?? "Sample " + question.Label.ToLowerInvariant())
         + (IsText(question) ? $" {item}" : "");
   }

   private static IEnumerable<TemplateField> ItemQuestions(TemplateField field) =>
      field.Type == "list" ? field.Fields.Where(question => question.Compute == null) : [];

   /// <summary>
   /// A required question returns null, which With leaves as it was. For a required list, that null
   /// sends the edit into its items, so optional questions inside still end up empty. An optional
   /// list becomes "" as a whole.
   /// </summary>
   private static string? Emptied(TemplateField field, string value) => field.Required ? null : "";

   /// <summary>
   /// One edited form, with what <paramref name="change"/> returns null for left as it was — and a list's items pass
   /// through it too, because a list is one answer but not every question inside it is a single value, and "optional
   /// questions stayed empty" has to include the ones that live in a table.
   /// </summary>
   private static Dictionary<string, string> With(IReadOnlyDictionary<string, string> typical,
      List<TemplateField> fields, Func<TemplateField, string, string?> change)
   {
      var output = new Dictionary<string, string>(typical, StringComparer.Ordinal);

      foreach (var field in fields)
      {
         // A question missing from the typical answers is edited as though its answer were "".
         var current = output.GetValueOrDefault(field.Id) ?? "";
         var edited = change(field, current);

         if (edited != null)
         {
            output[field.Id] = edited;
         }
         else if (field.Type == "list" && !string.IsNullOrEmpty(current))
         {
            var questions = ItemQuestions(field).ToList();
            output[field.Id] = ListAnswers.ToAnswer(ListAnswers.Items(current)
               .Select(item => item with
               {
                  Values = item.Values.ToDictionary(entry => entry.Key,
                     pair =>
                     {
                        var question = questions.FirstOrDefault(question => question.Id == pair.Key);
                        // Item values with no matching question, such as computed ones, keep their
                        // value. So do values the change returns null for.
                        return question == null ? pair.Value : change(question, pair.Value) ?? pair.Value;
                     }, StringComparer.Ordinal),
               }));
         }
      }

      return output;
   }

   private static Dictionary<string, string> WithText(IReadOnlyDictionary<string, string> typical,
      List<TemplateField> fields, Func<TemplateField, string> text) =>
      With(typical, fields, (field, _) => IsText(field) ? text(field) : null);

   private static Dictionary<string, string> WithDates(IReadOnlyDictionary<string, string> typical,
      List<TemplateField> fields, string date) =>
      With(typical, fields, (field, _) => field.Type == "date" ? date : null);

   /// <summary>
   /// Legal prose cut to <paramref name="length"/>; where it's a long text it keeps paragraphs, about one every
   /// <see cref="LongLineLength"/> characters, because one unbroken line isn't what anyone types.
   /// </summary>
   private static string Long(int length, bool paragraphs)
   {
      // Room for length plus one more sentence, which is how far the loop can run past length, a
      // line break aside.
      var builder =
         new StringBuilder(length
            + "The parties agree that this provision is to be read with every other provision of this agreement. ".Length);

      while (builder.Length < length)
      {
         builder.Append(
            "The parties agree that this provision is to be read with every other provision of this agreement. ");

         // The sentence is shorter than LongLineLength, so a remainder below its length means this
         // append just crossed a multiple of LongLineLength. That gives about one paragraph break
         // per 400 characters.
         if (paragraphs && builder.Length % LongLineLength < "The parties agree that this provision is to be read with every other provision of this agreement. ".Length)
         {
            builder.Append('\n');
         }
      }

      // The loop overshoots by up to a sentence and a break. The cut returns the text to length,
      // and TrimEnd may then drop a trailing space or break, leaving it a character short.
      return builder.ToString(0, length).TrimEnd();
   }

   private static string Canonical(IReadOnlyDictionary<string, string> answers) =>
      string.Join('\u0001', answers.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + '\u0002' + pair.Value));
}
