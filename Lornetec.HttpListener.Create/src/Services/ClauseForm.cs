using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What it takes to read a template the way its writer wrote it.
/// </summary>
/// <remarks>
/// A clause keeps its questions in the clause's own file, where its
/// answers can find them. Writing it into the letter means repeating all
/// of that — once in its file, again where the chooser reads it — and
/// the two copies are allowed to forget each other. So the answer is
/// read back out: the chooser places the clause, and this reads what the
/// chooser placed as though the writer had put each question where it
/// lands.
///
/// The clause's own file is the only place the question is written down.
/// Nothing has to say which template a clause belongs to, and a clause
/// reaches every document that places it without any document having to
/// find out.
/// </remarks>
public static class ClauseForm
{
    /// <summary>
    /// The group a template's clauses are filed under when the template
    /// keeps its questions in groups of its own.
    /// </summary>
    public const string Group = "clauses";

    /// <summary>
    /// The form the chooser is shown, with the clauses its picks place
    /// placed in it.
    /// </summary>
    /// <param name="template">The letter as the writer wrote it.</param>
    /// <param name="library">
    /// The other templates a clause could come from. With none, the form
    /// is the writer's.
    /// </param>
    /// <param name="held">
    /// The clauses the writer keeps in the letter itself. The letter's
    /// own picks are clauses too: they are asked for, and the chooser
    /// needs their questions and their words in the form just as much as
    /// the rest of the letter's. A clause both places and is held once,
    /// as the letter's.
    /// </param>
    public static Template Effective(Template template, ITemplateLibrary? library, IEnumerable<string>? held = null)
    {
        List<string> brought = held?.ToList() ?? [];
        // With no library, a clause template, or nothing placed or held, the template is returned
        // as written.
        if (library is null || template.IsClause || (template.Regions.Count == 0 && brought.Count == 0))
            return template;

        // The questions the template already asks, nested ones included.
        HashSet<string> declared = template.Fields
            .SelectMany(field => field.Fields.Prepend(field))
            .Select(field => field.Id)
            .ToHashSet(StringComparer.Ordinal);

        Dictionary<string, Added> added = new(StringComparer.Ordinal);
        List<string> order = [];
        // The clauses' questions get the Group name only when the template already uses groups.
        // Otherwise they go under "options".
        string group = template.Groups.Count > 0 ? Group : "options";

        void Place(Template clause, TemplateCondition? when, string group)
        {
            // A question the template asks itself, or answers for its clauses, is not asked of the
            // chooser again.
            foreach (TemplateField field in clause.Fields.Where(field
                         => !declared.Contains(field.Id) && template.ClauseAnswers?.ContainsKey(field.Id) != true))
            {
                // A question placed more than once keeps the first placement's definition and
                // group. Later placements only widen when it is asked.
                if (!added.TryGetValue(field.Id, out Added? existing))
                {
                    existing = new Added(field, group, []);
                    added[field.Id] = existing;
                    order.Add(field.Id);
                }

                // Each placement adds its own condition, joined with the question's own. A null
                // entry means some placement asks it unconditionally, and that later makes the
                // merged question unconditional.
                existing.When.Add(All(when, field.When));
            }
        }

        foreach (TemplateRegion region in template.Regions.Values)
        {
            if (region.Clause is { } id && Clause(library, id) is { } clause)
                Place(clause, region.When, group);

            // Each option of the choice names a clause. That clause's questions are asked only
            // when the choice includes the option, and they sit in the choice's own group rather
            // than the clauses' group.
            if (region.Clauses is { } fieldId
                && template.Field(fieldId) is { } choice)
            {
                foreach (TemplateEnumOption option in choice.Options)
                {
                    if (Clause(library, option.Code) is not { } picked) continue;
                    Place(picked,
                        All(region.When, new TemplateCondition { Field = fieldId, Includes = option.Code }),
                        choice.Group);
                }
            }
        }

        // Held clauses are placed with no condition. So a clause that a region places and the
        // letter also holds is always asked, as the letter's.
        foreach (string id in brought)
        {
            if (Clause(library, id) is { } clause)
                Place(clause, null, group);
        }

        // There is nothing new to ask, but the placed clauses' needs still have to be carried
        // over.
        if (order.Count == 0) return WithClauseNeeds(template, library);

        // The writer's own questions come first, then the clauses' in the
        // order they were placed.
        List<TemplateField> fields = template.Fields.Concat(order.Select(id =>
        {
            // The first placement's question is copied; only Group, Default and When differ. If
            // options A and B of one choice place it, When becomes Any of the two Includes
            // conditions.
            Added entry = added[id];
            TemplateField field = entry.Field;
            return new TemplateField
            {
                Id = field.Id, Label = field.Label, Type = field.Type,
                Group = entry.Group, Required = field.Required,
                MustAnswer = field.MustAnswer,
                // What the chooser set the clause doing is not the
                // clause's to discard: the answer the letter was signed
                // with has to stand when the letter is asked for.
                Default = template.ClauseDefaults?.GetValueOrDefault(field.Id) ?? field.Default,
                Binding = field.Binding, Compute = field.Compute,
                Options = field.Options, Fields = field.Fields,
                Item = field.Item, Min = field.Min, Max = field.Max,
                Advanced = field.Advanced, Hint = field.Hint,
                LinkTo = field.LinkTo, DependsOn = field.DependsOn,
                PreviousIds = field.PreviousIds,
                When = entry.When.Any(condition => condition is null)
                    ? null
                    : entry.When.Count == 1
                        ? entry.When[0]
                        : new TemplateCondition
                        {
                            Any = entry.When.OfType<TemplateCondition>().ToList(),
                        },
            };
        })).ToList();

        // When the template keeps its questions in groups, the clauses'
        // questions get a group of their own, so the chooser says they are
        // the clauses'.
        IReadOnlyList<TemplateGroup> groups = group == Group
            && added.Values.Any(entry => entry.Group == Group)
            && template.Groups.All(group => group.Id != Group)
            ? [.. template.Groups, new TemplateGroup { Id = Group, Label = "Clauses" }]
            : template.Groups;

        return WithClauseNeeds(template with { Fields = fields, Groups = groups }, library);
    }

    /// <summary>
    /// What the template draws on, together with what the clauses it
    /// places draw on that it does not itself say.
    /// </summary>
    /// <remarks>
    /// A document can only draw on what it declares, and a clause is
    /// written on its own: the clause's requirements have to be among the
    /// letter's, in the order the known requirements are listed.
    /// </remarks>
    public static IReadOnlyList<string> Needs(Template template, ITemplateLibrary? library)
    {
        // A clause itself, or a template with no library to find its
        // clauses in, needs only what it says.
        if (library is null || template.IsClause) return template.Needs;

        // The result follows the order of TemplateRequirements.Known, so a need outside that list
        // is left out.
        return TemplateRequirements.Known
            .Where(name => template.Needs.Contains(name)
                           || PlacedClauses(template).Any(id => Clause(library, id)?.Needs.Contains(name) == true))
            .ToList();
    }

    private static Template WithClauseNeeds(Template template, ITemplateLibrary? library)
    {
        IReadOnlyList<string> needs = Needs(template, library);
        // Only when the count grows is anything carried into AlsoRequires.
        if (needs.Count <= template.Needs.Count) return template;

        return template with
        {
            AlsoRequires = TemplateRequirements.Added(
                [.. template.AlsoRequires, .. needs],
                template.Requires ?? [])
        };
    }

    /// <summary>Every clause the template places, in any of the ways it does.</summary>
    internal static IEnumerable<string> PlacedClauses(Template template)
        => template.Regions.Values.SelectMany(region =>
        {
            // A region with both a clause and a block counts only the clause.
            string[] placed = region.Clause is { } one
                ? [one]
                : region.Block is { } block ? [block] : [];
            // Every option of the choice counts as placed, whether or not the chooser picked it.
            IEnumerable<string> chosen = region.Clauses is { } fieldId
                                         && template.Field(fieldId) is { } field
                ? field.Options.Select(option => option.Code)
                : [];
            return placed.Concat(chosen);
        }).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// The first way a template fails to fit the clauses it places, or
    /// null when it fits them.
    /// </summary>
    /// <remarks>
    /// A term the template names has to be one a placed clause says; an
    /// answer or default it gives has to be for a question a placed clause
    /// asks; and that answer or default has to be one the question's
    /// envelope allows.
    /// </remarks>
    public static string? MappingProblem(Template template, ITemplateLibrary? library)
    {
        // Every clause the template places, in any of the ways it does.
        List<Template> placed = PlacedClauses(template)
            .Select(id => Clause(library, id))
            .OfType<Template>()
            .ToList();

        // A term the letter names but no placed clause says.
        HashSet<string> said = placed.SelectMany(clause => clause.Terms?.Keys ?? []).ToHashSet(StringComparer.Ordinal);
        // Only the first unmatched term is reported. A template with no terms passes this check.
        if (template.ClauseTerms?.Keys.FirstOrDefault(term => !said.Contains(term)) is { } onlyHere)
            return $"it names the term '{onlyHere}', which no clause it places says";

        // When several clauses ask the same question, the first clause's definition is the one
        // answers are checked against.
        Dictionary<string, TemplateField> asked = placed
            .SelectMany(clause => clause.Fields)
            .GroupBy(field => field.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        // Answers come before defaults, so an answer's problem is reported first. An id in both is
        // checked twice.
        List<KeyValuePair<string, string>> answers = (template.ClauseAnswers ?? new Dictionary<string, string>())
            .Concat(template.ClauseDefaults ?? new Dictionary<string, string>())
            .ToList();
        // A default KeyValuePair has a null key, and dictionary keys are never null, so a null key
        // here means every answer was asked.
        KeyValuePair<string, string> neverAsked = answers
            .FirstOrDefault(entry => !asked.ContainsKey(entry.Key));
        if (neverAsked.Key is not null)
            return $"it answers or gives a default for '{neverAsked.Key}', which no clause it places asks";

        // And an answer or default has to be one the question's envelope
        // allows, just as a chosen one is.
        return answers.Select(entry => ValueProblem(asked[entry.Key], entry.Value))
            .FirstOrDefault(problem => problem is not null);
    }

    /// <summary>
    /// Only enums with choices and yes/no questions are checked; any other value passes. Yes and No
    /// must match exactly, case included.
    /// </summary>
    private static string? ValueProblem(TemplateField question, string value) => question.Type switch
    {
        "enum" when question.Options.Count > 0
            && question.Options.All(option => option.Code != value)
            => $"it gives '{question.Id}' the value '{value}', which is not one of its choices"
               + $" ({string.Join(", ", question.Options.Select(option => option.Code))})",
        "bool" when value is not ("Yes" or "No")
            => $"it gives '{question.Id}' the value '{value}'; a yes/no question is Yes or No",
        _ => null,
    };

    /// <summary>
    /// Every clause a template places that the library does not hold.
    /// </summary>
    /// <remarks>
    /// A clause that is not there is decided by omission: the letter is
    /// presented without what it said. So the caller's attention has to be
    /// brought to it before presenting.
    /// </remarks>
    public static IReadOnlyList<string> Missing(Template template, ITemplateLibrary? library)
    {
        List<string> missing = [];

        // An id the library finds but that is not a clause is reported here too.
        missing.AddRange(PlacedClauses(template).Where(id => Clause(library, id) is null));

        return missing;
    }

    private static Template? Clause(ITemplateLibrary? library, string id)
    {
        Template? found = library?.Find(id);
        // An id naming a template that is not a clause is treated as absent.
        return found?.IsClause == true ? found : null;
    }

    /// <summary>Two conditions, both of which have to hold for the question to be asked.</summary>
    private static TemplateCondition? All(TemplateCondition? first, TemplateCondition? second)
        => first is null ? second
            : second is null ? first
            : new TemplateCondition { All = [first, second] };

    /// <summary>
    /// One entry per added question id, with one condition per placement.
    /// </summary>
    private sealed record Added(TemplateField Field, string Group, List<TemplateCondition?> When);
}
