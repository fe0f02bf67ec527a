using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A template's rules, checked against the Word template it says and the
/// form it fills. A condition that names what the form does not ask can
/// never be answered; a region marked twice is the same words beside
/// themselves; and a clause two regions try to place is one they both ask
/// to lay out — so each is refused.
/// </summary>
public static partial class TemplateLogicRules
{
    /// <summary>
    /// How deeply conditions may nest.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// The types an item question may have.
    /// </summary>
    private static readonly HashSet<string> ItemTypes =
        new(StringComparer.Ordinal)
        {
            "text", "longText", "date", "money", "enum", "bool",
            "computed",
        };

    /// <summary>
    /// Tells how the terms its Word template says disagree with the terms
    /// the template declares, or with where a term may stand.
    /// </summary>
    /// <param name="template">The template.</param>
    /// <param name="layout">Its Word template's document, read.</param>
    private static string? TermsWordProblem(
        Template template,
        TemplateLayout layout)
    {
        // Another clause's term is not a place a term prints.
        var others = layout.Terms.FirstOrDefault(
            term => term.ClauseId != template.Id);

        // This is checked first, so a term of another clause is reported as foreign rather than as
        // undeclared.
        if (others is not null)
        {
            return
                $"its Word template says term '{others.Term}' of "
                    + $"'{others.ClauseId}', which is not this "
                    + (template.IsClause ? "clause" : "template");
        }

        // A term the Word template says is one the form declares.
        var notDeclared = layout.Terms.FirstOrDefault(
            term => template.Terms?.ContainsKey(term.Term) != true);

        if (notDeclared is not null)
        {
            return
                $"term '{notDeclared.Term}' is in the Word template and "
                    + "not the form";
        }

        // A term sits in the body, within a line of text.
        var outside = layout.Terms.FirstOrDefault(
            term => !term.InBody);

        if (outside is not null)
        {
            return
                $"term '{outside.Term}' is in a header, footer or text box, "
                    + "which a placed clause does not bring";
        }

        // The checks run in this order, so the first rule that fails decides the message.
        var whole = layout.Terms.FirstOrDefault(term => !term.Inline);

        if (whole is not null)
        {
            return
                $"term '{whole.Term}' is round whole paragraphs; a term is a "
                    + "word or two in a line";
        }

        // And a declared term is said by the Word template.
        var unused = template.Terms?.Keys.FirstOrDefault(
            term => layout.Terms.All(found => found.Term != term));

        // When the form declares no terms, unused stays null and nothing is reported.
        return unused is null
            ? null
            : $"term '{unused}' is in the form and not the Word template";
    }

    /// <summary>
    /// Tells what is wrong with the terms a clause declares, with the
    /// terms, answers and defaults a template maps for its clauses, or
    /// with its clause styles.
    /// </summary>
    /// <param name="template">The template.</param>
    private static string? ClauseTermsProblem(Template template)
    {
        // A clause declares its terms, each an id with a word; a template
        // declares none.
        if (template.Terms is { Count: > 0 })
        {
            if (!template.IsClause)
            {
                return
                    "it declares terms, which only a clause has; a "
                        + "template maps its clauses' terms in clauseTerms";
            }

            var named = template.Terms.FirstOrDefault(
                term => !TermTag.IsTerm(term.Key));

            // A default KeyValuePair has a null Key, which is how "none found" reads. A dictionary
            // key is never null, so a null Key means every term passed.
            if (named.Key is not null)
            {
                return
                    $"term '{named.Key}' is not a term id (a letter, then "
                        + "letters and digits, such as securedParty)";
            }

            var given = template.Terms.FirstOrDefault(
                term => string.IsNullOrWhiteSpace(term.Value));

            if (given.Key is not null)
            {
                return
                    $"term '{given.Key}' has no word for the clause to say";
            }
        }

        // Each mapping: clause term id to its word, question id to its
        // answer or to its default. Only a template placing clauses has
        // one, and each maps a well-formed id to a value.
        foreach (var (name, map) in new[]
        {
            ("clauseTerms", template.ClauseTerms),
            ("clauseAnswers", template.ClauseAnswers),
            ("clauseDefaults", template.ClauseDefaults),
        }.Where(entry => entry.Item2 is { Count: > 0 }))
        {
            // Empty or missing mappings were skipped above, so a clause whose maps are empty
            // passes.
            if (template.IsClause)
            {
                return
                    $"it has {name}, which only a template placing clauses has";
            }

            var badKey = map!.FirstOrDefault(
                entry => !TermTag.IsTerm(entry.Key));

            if (badKey.Key is not null)
            {
                var what = name == "clauseTerms"
                    ? "term"
                    : "question";

                return
                    $"{name} names '{badKey.Key}', which is not a {what} id";
            }

            var empty = map.FirstOrDefault(
                entry => string.IsNullOrWhiteSpace(entry.Value));

            if (empty.Key is not null)
            {
                return
                    name == "clauseTerms"
                        ? $"clauseTerms gives term '{empty.Key}' no word"
                        : $"{name} gives question '{empty.Key}' no value";
            }

            // A question the template asks itself is not mapped for its
            // clauses.
            if (name != "clauseTerms")
            {
                // This applies only to answers and defaults, which map question ids; clauseTerms
                // maps term ids.
                var asked = map.Keys.FirstOrDefault(
                    id => template.Field(id) is not null);

                if (asked is not null)
                {
                    return
                        $"{name} names '{asked}', a question the "
                            + "template asks itself; give it a default "
                            + "instead";
                }
            }
        }

        // A question is either answered or given a default, not both.
        var both = template.ClauseAnswers?.Keys.FirstOrDefault(
            id => template.ClauseDefaults?.ContainsKey(id) == true);

        // When ClauseDefaults is missing, ContainsKey gives null, which is not true, so no
        // question counts as both.
        if (both is not null)
        {
            return
                $"question '{both}' is both answered and given a default; an "
                    + "answered question is not asked";
        }

        return ClauseStylesProblem(template);
    }

    /// <summary>
    /// Tells what is wrong with the clause styles the template or its
    /// regions map.
    /// </summary>
    /// <param name="template">The template.</param>
    private static string? ClauseStylesProblem(Template template)
    {
        if (template.ClauseStyles is { Count: > 0 } && template.IsClause)
        {
            return "it has clauseStyles, which only a template placing "
                + "clauses has";
        }

        // Each mapping, the template's and each region's, maps a named
        // style to a style.
        foreach (var (name, map) in new[] { ("clauseStyles", template.ClauseStyles) }
            .Concat(template.Regions.Select(
                region => (
                    "region '" + region.Key + "' clauseStyles",
                    region.Value.ClauseStyles))))
        {
            var invalid = map?.FirstOrDefault(
                pair =>
                    string.IsNullOrWhiteSpace(pair.Key)
                    || string.IsNullOrWhiteSpace(pair.Value));

            // invalid is null when the map is null, and has a null Key when every pair passed.
            if (invalid?.Key is not null)
            {
                return $"{name} maps '{invalid.Value.Key}' to no style";
            }
        }

        // A region's map styles the clauses it holds, so a region holding
        // none is refused.
        var barren = template.Regions.FirstOrDefault(
            region =>
                region.Value.ClauseStyles is { Count: > 0 }
                && region.Value.Clause is null
                && region.Value.Clauses is null);

        // A region with styles but with neither a single clause nor a choice of clauses is refused
        // here.
        return barren.Key is null
            ? null
            : "region '" + barren.Key + "' has clauseStyles but holds no clauses";
    }

    /// <summary>
    /// Tells which clause style the Word template does not define, or
    /// which of its numbered references cites no clause the template
    /// places, or cites one whose heading takes a style that does not
    /// number it.
    /// </summary>
    /// <param name="template">The template.</param>
    /// <param name="layout">Its Word template's document, read.</param>
    private static string? ReferencesProblem(
        Template template,
        TemplateLayout layout)
    {
        // Each clause style mapping, the template's and each region's,
        // names a style the Word template must define.
        var unstyled = new[] { template.ClauseStyles }
            .Concat(template.Regions.Values.Select(
                region => region.ClauseStyles))
            .OfType<IReadOnlyDictionary<string, string>>()
            .SelectMany(map => map)
            .FirstOrDefault(pair => !layout.Styles.Contains(pair.Value));

        if (unstyled.Key is not null)
        {
            return
                $"its clauses' style '{unstyled.Key}' is mapped to "
                    + $"'{unstyled.Value}', which its Word template "
                    + "does not define";
        }

        // With no numbered references the checks below do not apply, so even a clause passes here.
        // The style check above still runs first.
        if (layout.References.Count == 0)
        {
            return null;
        }

        if (template.IsClause)
        {
            return
                "a clause refers to another clause by number; only "
                    + "a template that places both can";
        }

        var outside = layout.References.FirstOrDefault(
            reference => !reference.InBody);

        if (outside is not null)
        {
            return
                $"a reference to '{outside.Bookmark}' is in a header, footer "
                    + "or text box, which Create does not number";
        }

        // Each clause the template places, with its bookmark and the
        // region placing it: a clause named by a region, and each clause
        // a region's clause choice offers.
        var placed = template.Regions
            .SelectMany(
                region => (
                    region.Value.Clause is { } single
                        ? new[] { single }
                        : Array.Empty<string>())
                    .Concat(
                        region.Value.Clauses is { } chosen
                        && template.Field(chosen) is { } choice
                            ? choice.Options.Select(option => option.Code)
                            : Array.Empty<string>())
                    .Select(
                        clause => (
                            Bookmark: ClauseReferences.Bookmark(clause),
                            Clause: clause,
                            Region: region.Value)))
            .ToList();

        foreach (var reference in layout.References)
        {
            // One bookmark can match more than one placement. Each placement's heading style is
            // checked, since any of them may be the one placed.
            var answered = placed
                .Where(placement
                    => placement.Bookmark == reference.Bookmark)
                .ToList();

            if (answered.Count == 0)
            {
                return
                    "its Word template refers by number to "
                        + $"'{reference.Bookmark}', which names no clause "
                        + "the template places";
            }

            // A numbered reference takes the style its placed clause's
            // heading was given — the clause's own mapping, else
            // ClauseHeading; so whichever clause each reference cites,
            // its heading's style must number it.
            foreach (var placement in answered)
            {
                // StylesFor gives the mapping for the placing region, and a heading that is not
                // mapped keeps the style named ClauseHeading. For example, with clauseStyles {
                // ClauseHeading: "Heading 2" } the style checked is "Heading 2"; with no mapping
                // it is "ClauseHeading" itself.
                var style =
                    ClauseNumbering.StylesFor(
                            template,
                            placement.Region)
                        .GetValueOrDefault("ClauseHeading")
                    ?? "ClauseHeading";

                if (!layout.NumberedStyles.Contains(style))
                {
                    return
                        $"it refers to clause '{placement.Clause}' by "
                            + $"number, and a placed clause's heading "
                            + "takes style "
                            + $"'{style}', which does not number it: "
                            + "map ClauseHeading to a "
                            + "numbered style in clauseStyles";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Tells which calculation the form contradicts — a question it
    /// reads that does not exist or is of the wrong kind, a rate that
    /// is not a percentage, a date moved in no single way, a count of
    /// something that is not a list, a question worked out two ways,
    /// or a calculation that runs in a circle.
    /// </summary>
    private static string? ComputeProblem(Template template)
    {
        // The form's own calculations first: an item's worked-out
        // question belongs to one of its items, and is checked against
        // that item's own answers afterwards.
        var problemInForm = FormComputeProblem(template, "the form");

        if (problemInForm is not null)
        {
            return problemInForm;
        }

        // An item's worked-out question adds, takes GST of, or moves
        // or counts the dates of its own item's answers; and it is
        // worked out, so it is given no condition.
        foreach (var list in template.Fields
            .Where(
                field => field.Type == "list"
                    && field.Fields.Any(
                        item => item.Compute is not null
                            || item.Type == "computed")))
        {
            foreach (var item in list.Fields.Where(
                item => item.Compute is not null
                    || item.Type == "computed"))
            {
                if (item.Compute is null)
                {
                    return
                        $"item question '{item.Id}' of list '{list.Id}' is "
                            + "computed and works nothing out";
                }

                if (item.Compute.Lookup is not null)
                {
                    return
                        $"item question '{item.Id}' looks up a table; an "
                            + "item's worked-out question adds, takes GST "
                            + "of, or moves or counts the dates of its own "
                            + "item's answers";
                }

                if (item.When is not null)
                {
                    return
                        $"item question '{item.Id}' is worked out and asked "
                            + "only when; an item's worked-out question "
                            + "prints nothing when its inputs are not "
                            + "answered";
                }
            }

            // An item's calculations are checked against a copy of the template whose questions
            // are the item's own. An item calculation that names a form question is therefore
            // reported as not asked.
            var problemInItem = FormComputeProblem(
                template with { Fields = list.Fields },
                $"an item of list '{list.Id}'");

            if (problemInItem is not null)
            {
                return problemInItem;
            }
        }

        return null;
    }

    /// <summary>
    /// Tells which calculation in one group of questions the form
    /// contradicts: the form's, or one of its items'. A form's question
    /// is worked out from another of the form's own, or looked up from a
    /// table of matching rows; an item's question from its own item's
    /// answers.
    /// </summary>
    private static string? FormComputeProblem(
        Template template,
        string form = "the form")
    {
        // This holds only the questions that carry a calculation, keyed by id with ordinal
        // comparison. In an item's check these are the item's own questions.
        var computed = template.Fields
            .Where(field => field.Compute is not null)
            .GroupBy(field => field.Id, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.First().Compute!,
                StringComparer.Ordinal);

        Calculations.Kind? KindOf(string input)
        {
            // A worked-out question's kind comes from its calculation rather than its type, since
            // its type is always computed.
            if (computed.TryGetValue(input, out var producer))
            {
                return Calculations.KindOf(producer, template);
            }

            // A question that is not worked out takes its kind from its type. Every type other
            // than money, date and number reads as Text, and a name that no question has gives
            // null.
            return ListAnswers.AnyField(template, input)?.Type switch
            {
                "money" => Calculations.Kind.Money,
                "date" => Calculations.Kind.Date,
                "number" => Calculations.Kind.Number,
                null => null,
                _ => Calculations.Kind.Text,
            };
        }

        foreach (var field in template.Fields
            .Where(field => field.Compute is not null))
        {
            var compute = field.Compute!;
            var id = field.Id;

            // A worked-out question is of type computed, and no source
            // answers it.
            if (field.Type != "computed" || field.Binding is not null)
            {
                return
                    $"question '{id}' is worked out, so its type is computed "
                        + "and no source answers it";
            }

            // Only operations are counted. Add, Unit, AddPeriod, Rate, By, Table, Decimals and
            // FirstOfMonth qualify an operation and do not count as one.
            var operations = new object?[]
                {
                    compute.Sum,
                    compute.Gst,
                    compute.Date,
                    compute.YearsBetween,
                    compute.Lookup,
                    compute.Multiply,
                    compute.Subtract,
                    compute.Join,
                    compute.Count,
                    compute.Formatted,
                }
                .Count(operation => operation is not null);

            if (operations != 1)
            {
                return
                    $"question '{id}' is worked out by "
                        + (operations == 0
                            ? "nothing"
                            : "more than one operation")
                        + "; give one of sum, gst, date, yearsBetween, "
                        + "lookup, multiply, subtract, join, count and "
                        + "formatted";
            }

            // Each operation's inputs, well formed and of the kinds it
            // reads.
            string? InWords(string input, Calculations.Kind kind, string what)
            {
                // A list's item answer, named list.item, is only added up
                // as money.
                var parts = input.Split('.');

                // A dotted name is accepted only as money to be added, so any other kind read
                // through a dot is refused here. A name with two or more dots falls through to the
                // plain lookup below.
                if (parts.Length == 2)
                {
                    var owner = template.Field(parts[0]);

                    return kind == Calculations.Kind.Money
                        && owner is not null
                        && owner.Type == "list"
                        && owner.Fields.Any(
                            item => item.Id == parts[1]
                                && AnswerTypes.KindOf(item)
                                    == Calculations.Kind.Money)
                            ? null
                            : $"question '{id}' adds '{input}', which is "
                                + $"not a money question of each item of a "
                                + "list";
                }

                var found = KindOf(input);

                // The kind must match, and the name must not be one ListOf ties to a list. A name
                // no question has reports "does not ask"; a known name of another kind reports the
                // wrong kind.
                return found == kind
                    && ListAnswers.ListOf(template, input) is null
                        ? null
                : found is null
                    ? $"question '{id}' reads '{input}', which {form} "
                        + "does not ask"
                        : $"question '{id}' reads '{input}', which is not "
                            + $"{what} of {form}";
            }

            string? WantsMoney(string input)
                => InWords(input, Calculations.Kind.Money, "a money question");

            string? WantsDate(string date)
                => InWords(date, Calculations.Kind.Date, "a date question");

            // A moved date reads a date, and moves it by add and unit or
            // by another question's period, not both.
            string? Moved(string start)
            {
                if (WantsDate(start) is { } notDate)
                {
                    return notDate;
                }

                // This is true when both are given or neither is. For example, add 30 with unit
                // days passes, while add 30 together with addPeriod is refused.
                if (compute.Add.HasValue == (compute.AddPeriod is not null))
                {
                    return
                        $"question '{id}' moves a date by add and unit, or "
                            + "by addPeriod; give one";
                }

                // A null Add matches no pattern. Only a negative count of business days is
                // refused; going back days, weeks, months or years is allowed.
                if (compute.Add is < 0 && compute.Unit == "businessDays")
                {
                    return
                        $"question '{id}' goes back business days; give "
                            + "days, weeks, months or years";
                }

                if (compute.Unit is { } unit
                    && !TemplateCompute.Units.Contains(unit))
                {
                    return
                        $"question '{id}' adds '{unit}'; a unit is days, "
                            + "businessDays, weeks, months or years";
                }

                // The period may be an answered question or a worked-out one. Its kind is not
                // checked here.
                return compute.AddPeriod is { } period
                    && ListAnswers.AnyField(template, period) is null
                    && !computed.ContainsKey(period)
                        ? $"question '{id}' reads '{period}', which {form} "
                            + "does not ask"
                        : null;
            }

            // The count above leaves exactly one operation set, so exactly one branch of this
            // chain applies and the order of branches decides nothing.
            var problem =
                compute.Sum is { } amounts
                    ? amounts.Count == 0
                        ? $"question '{id}' adds nothing"
                        : amounts.Select(WantsMoney).FirstOrDefault(
                            found => found is not null)
                    : compute.Gst is { } net
                        ? compute.Rate is <= 0 or > 100
                            ? $"question '{id}' takes GST at "
                                + $"{compute.Rate} per cent; give a rate "
                                + "above 0 and up to 100"
                            : WantsMoney(net)
                    : compute.Date is { } from
                        ? Moved(from)
                    : compute.YearsBetween is { } dates
                        ? dates.Count == 2
                            ? dates.Select(WantsDate).FirstOrDefault(
                                found => found is not null)
                            : $"question '{id}' counts years between two "
                                + "dates; give two"
                    : compute.Lookup is { } table
                        ? KindOf(table) is not null
                            ? compute.Table is { Count: > 0 } rows
                                ? rows.Select(Row).FirstOrDefault(
                                    found => found is not null)
                                : $"question '{id}' looks up '{table}' in "
                                    + "no table"
                            : $"question '{id}' looks up '{table}', which "
                                + $"{form} does not ask"
                    : compute.Multiply is { } multiplied
                        ? compute.By is not null
                            ? KindOf(multiplied) == Calculations.Kind.Money
                                ? WantsMoney(multiplied)
                                : InWords(
                                    multiplied,
                                    Calculations.Kind.Number,
                                    "a money or number question")
                            : $"question '{id}' multiplies '{multiplied}' by "
                                + "nothing; give a number"
                    : compute.Subtract is { } taken
                        ? taken.Count == 2
                            ? taken.Select(WantsMoney).FirstOrDefault(
                                found => found is not null)
                            : $"question '{id}' takes one amount from "
                                + "another; give two"
                    : compute.Join is { } joined
                        ? joined.Count < 2
                            ? $"question '{id}' joins fewer than two "
                                + "answers; give two or more"
                            : joined.Select(WantsText).FirstOrDefault(
                                found => found is not null)
                    : compute.Count is { } counted
                        ? template.Field(counted)?.Type == "list"
                            ? null
                            : $"question '{id}' counts '{counted}', which is "
                                + $"not a list {form} asks"
                    : compute.Formatted is { } number
                        ? compute.Decimals is < 0 or > 6
                            ? $"question '{id}' prints "
                                + $"{compute.Decimals} decimal places; give "
                                + "0 to 6"
                            : InWords(
                                number,
                                Calculations.Kind.Number,
                                "a number question")
                    : null;

            // The first of a month, taken from a date.
            if (problem is null && compute.FirstOfMonth
                && compute.Date is null)
            {
                problem =
                    $"question '{id}' takes the first of the month of no "
                        + "date";
            }

            if (problem is not null)
            {
                return problem;
            }

            // A lookup's table row gives a value, and its condition, if
            // any, is sound.
            string? Row(TemplateComputeRow row)
                => string.IsNullOrWhiteSpace(row.Value)
                    ? $"question '{id}' has a table row that gives no value"
                    : row.When is { } when
                        ? TemplateLogicRules.ConditionProblem(
                                template,
                                when,
                                null,
                                0,
                                false)
                            is { } bad
                            ? $"question '{id}' has a table row used when "
                                + $"{bad}"
                            : null
                        : null;
            string? WantsText(string part)
                => InWords(part, Calculations.Kind.Text, "a text question");
        }

        // A worked-out question reads one form's answers, so no chain of
        // them runs from itself again.
        var state = new Dictionary<string, int>(StringComparer.Ordinal);
        string? cycled = null;

        bool Cycle(string id)
        {
            // An input that is not worked out here, such as a plain answer or a list.item name,
            // ends the chain and cannot close a circle.
            if (!computed.TryGetValue(id, out var compute))
            {
                return false;
            }

            // The walk colours each worked-out question: 0 not yet seen, 1 on the current path, 2
            // finished with no circle below it. Meeting a 1 again means the path has come back to
            // itself. Meeting a 2 means that branch was already cleared, so each question is
            // walked once. For example, if a reads b and b reads a, Cycle("a") marks a as 1, goes
            // to b and marks it 1, then reaches a at 1 and records "a".
            switch (state.GetValueOrDefault(id))
            {
                case 1:
                    cycled = id;
                    return true;
                case 2:
                    return false;
            }

            // The question is marked before its inputs are walked, so an input leading back here
            // finds the 1.
            state[id] = 1;

            if (Calculations.Inputs(compute).Any(Cycle))
            {
                return true;
            }

            // This is reached only when no input closed a circle, and any later walk that meets
            // this id stops at once.
            state[id] = 2;
            return false;
        }

        // Any stops at the first circle found. cycled then holds the id met a second time, which
        // need not be the key that started the walk.
        return computed.Keys.Any(Cycle)
            ? $"question '{cycled}' is worked out from itself, through the "
                + "questions it reads"
            : null;
    }

    /// <summary>
    /// Tells what is wrong with the template's form: its clause terms and
    /// mappings, its calculations, its lists and their items, its clause
    /// choices, its conditions, its regions and its slots.
    /// </summary>
    /// <param name="template">The form's.</param>
    public static string? Problem(Template template)
    {
        // A clause's own terms and a template's mappings for its clauses.
        var abouts = ClauseTermsProblem(template);

        if (abouts is not null)
        {
            return abouts;
        }

        var computed = ComputeProblem(template);

        if (computed is not null)
        {
            return computed;
        }

        // An item's questions, and the form's besides.
        var items = template.Fields
            .Where(field => field.Type == "list")
            .SelectMany(
                list => list.Fields.Select(item => (List: list, Item: item)))
            .ToList();

        foreach (var list in template.Fields.Where(field => field.Type == "list"))
        {
            if (list.Fields.Count == 0)
            {
                return $"list '{list.Id}' asks nothing of its items";
            }

            var questionless = list.Fields.FirstOrDefault(
                item => !ItemTypes.Contains(item.Type));

            if (questionless is not null)
            {
                return
                    $"item question '{questionless.Id}' of list '{list.Id}' is "
                        + $"a {questionless.Type}, which an item cannot ask";
            }

            // A list's fewest items are no more than its most.
            if (list is { Min: { } fewest, Max: { } most } && fewest > most)
            {
                return
                    $"list '{list.Id}' needs at least {fewest} and at most "
                        + $"{most} items";
            }

            // A list of people names a kind the people search lists.
            if (list.People is { } names
                && !Sources.PeopleSearch.ListKinds.Contains(names))
            {
                return
                    $"list '{list.Id}' is of '{names}'; a list's items are "
                        + string.Join(", ", Sources.PeopleSearch.ListKinds);
            }

            // An item's question reads its list's source — or, of people,
            // its list's picked person — as item.name, so only a bound
            // list, or one of people, can bind its items.
            if (list.Fields.FirstOrDefault(
                item => item.Binding is { } bound
                    && (list.Binding is null && list.People is null
                        || !bound.EntityPath.StartsWith(
                            "item.",
                            StringComparison.Ordinal)))
                is { } diverted)
            {
                return
                    $"item question '{diverted.Id}' of list '{list.Id}' is "
                        + $"bound to '{diverted.Binding!.EntityPath}'; an "
                        + "item's question reads its list's source or "
                        + "picked person, as item.name, and only in a "
                        + "list bound to one or of people";
            }
        }

        // Only a list is of people, among the form's questions and its
        // items'.
        if (template.Fields
            .Concat(items.Select(pair => pair.Item))
            .FirstOrDefault(field => field.People is not null
                && field.Type != "list")
            is { } fumbled)
        {
            return
                $"question '{fumbled.Id}' is of people and is not a list";
        }

        var allIds = template.Fields.Select(field => field.Id).ToHashSet(
            StringComparer.Ordinal);

        // An item id may not repeat a form question's id, nor, below, another item's id even in a
        // different list. A bare id therefore names one question across the template.
        var duplicate = items.FirstOrDefault(
            pair => allIds.Contains(pair.Item.Id));

        if (duplicate.Item is not null)
        {
            return
                $"item question '{duplicate.Item.Id}' of list "
                    + $"'{duplicate.List.Id}' has the id of a question of the "
                    + "form";
        }

        var twice = items
            .GroupBy(pair => pair.Item.Id)
            .FirstOrDefault(group => group.Count() > 1);

        if (twice is not null)
        {
            return
                $"item question '{twice.Key}' is declared twice";
        }

        // A choice of clauses picks among templates, so each option
        // names another template's id.
        foreach (var choice in template.Fields.Where(
            field => field.Type == "clauses"))
        {
            var invalid = choice.Options.FirstOrDefault(
                option => !TemplateId.IsValid(option.Code)
                    || option.Code == template.Id);

            if (invalid is not null)
            {
                return
                    $"clause choice '{choice.Id}' offers "
                        + $"'{invalid.Code}', which is not another "
                        + "template's id";
            }
        }

        // Each question's condition, and each item question's, is sound.
        foreach (var field in template.Fields)
        {
            if (field.When is { } condition
                && TemplateLogicRules.ConditionProblem(
                    template, condition, null, 0, false) is { } problem)
            {
                return
                    $"question '{field.Id}' is asked when "
                        + $"{problem}";
            }

            foreach (var item in field.Fields.Where(
                item => item.When is not null))
            {
                if (TemplateLogicRules.ConditionProblem(
                        template, item.When!, field, 0, false) is { } bad)
                {
                    return
                        $"item question '{item.Id}' is asked when "
                            + $"{bad}";
                }
            }
        }

        // Conditions are walked in separate groups: the form's questions, then each question's
        // items. A condition that crosses from an item to the form is not followed here.
        var cycle = Cycle(template.Fields)
            ?? template.Fields
                .Select(field => Cycle(field.Fields))
                .FirstOrDefault(found => found is not null);

        if (cycle is not null)
        {
            return
                $"question '{cycle}' is asked only when it is answered, "
                    + "through the questions its condition names";
        }

        // Each region is a condition and the kind of extent it is: a
        // repeat for a list, a clause for a single chosen clause, a
        // clause choice for the clause named in the question it holds,
        // or a block another template lays down.
        foreach (var region in template.Regions)
        {
            if (!RegionTag.IsId(region.Key))
            {
                return
                    $"region '{region.Key}' is not a region id (lower-case "
                        + "words joined by hyphens)";
            }

            // A region names one part only; naming two would read one
            // way over another.
            var kinds = new[]
            {
                region.Value.Repeat,
                region.Value.Clause,
                region.Value.Clauses,
                region.Value.Block,
            };

            if (kinds.Count(kind => kind is not null) > 1)
            {
                return
                    $"region '{region.Key}' is more than one of a repeat, a "
                        + "clause, a choice of clauses and a block";
            }

            // A block names another template's id, whose clause is laid
            // down.
            var laid = region.Value.Block;

            // A block may not name this template itself, only another one.
            if (laid is not null
                && (!TemplateId.IsValid(laid)
                    || laid == template.Id))
            {
                return
                    $"region '{region.Key}' lays block '{laid}', which is not "
                        + "another template's id";
            }

            // A term without a block is words the template keeps and says
            // nowhere.
            if (region.Value.Terms is { Count: > 0 }
                && region.Value.Block is null)
            {
                return $"region '{region.Key}' says terms but lays no block";
            }

            // Each term maps a body term id to its words, and the words
            // answer questions the form asks.
            foreach (var term in region.Value.Terms ?? new Dictionary<string, string>())
            {
                if (!TermTag.IsTerm(term.Key) || string.IsNullOrWhiteSpace(term.Value))
                {
                    return
                        $"region '{region.Key}' gives term '{term.Key}' "
                            + (
                                TermTag.IsTerm(term.Key)
                                    ? "no words"
                                    : "an id that is not a term's"
                            );
                }

                // Each question that a term's words name must be asked by the form or by one of
                // its items.
                var unasked = BlockTerms.Fields(term.Value)
                    .FirstOrDefault(fieldId => ListAnswers.AnyField(template, fieldId) is null);

                if (unasked is not null)
                {
                    return
                        $"region '{region.Key}' says '{unasked}' in term "
                            + $"'{term.Key}', which the form does not ask";
                }

                // And each answer a term says has a slot of its own in the
                // template, where Update answers keeps it current.
                var unslotted = BlockTerms.Fields(term.Value).FirstOrDefault(
                    field => BlockTerms.SlotFor(template, field) is null);

                if (unslotted is not null)
                {
                    return
                        $"region '{region.Key}' says '{unslotted}' in term "
                            + $"'{term.Key}', which no place of the template "
                            + "prints as given; a block prints an answer in "
                            + "the template's own slot, so Update answers "
                            + "keeps both current";
                }
            }

            // A repeat names a list question, a choice of clauses a clause
            // choice, and a clause another template's id.
            if (region.Value.Repeat is { } repeat
                && template.Field(repeat)?.Type != "list")
            {
                return
                    $"region '{region.Key}' repeats for '{repeat}', which is "
                        + "not a list question";
            }

            if (region.Value.Clauses is { } chosen
                && template.Field(chosen)?.Type != "clauses")
            {
                return
                    $"region '{region.Key}' holds the clauses chosen in "
                        + $"'{chosen}', which is not a clause choice";
            }

            if (region.Value.Clause is { } clause
                && (!TemplateId.IsValid(clause) || clause == template.Id))
            {
                return
                    $"region '{region.Key}' holds clause '{clause}', which is "
                        + "not another template's id";
            }

            if (region.Value.When is { } shown
                && TemplateLogicRules.ConditionProblem(
                    template, shown, null, 0, true) is { } hidden)
            {
                return
                    $"region '{region.Key}' is shown when {hidden}";
            }
        }

        // A clause is laid down by one region only.
        var doubled = template.Regions
            .SelectMany(
                region => (
                    region.Value.Clause is { } single
                        ? new[] { single }
                        : Array.Empty<string>())
                    .Concat(
                        region.Value.Clauses is { } offered
                        && template.Field(offered) is { } choice
                            ? choice.Options.Select(option => option.Code)
                            : Array.Empty<string>())
                    .Distinct(StringComparer.Ordinal)
                    .Select(placed => (Clause: placed, Region: region.Key)))
            .GroupBy(placed => placed.Clause, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);

        if (doubled is not null)
        {
            // Regions are listed in ordinal order, so the message does not depend on the order the
            // regions were read.
            return
                $"clause '{doubled.Key}' could be laid down twice, by regions '"
                    + string.Join(
                        "' and '",
                        doubled
                            .Select(placed => placed.Region)
                            .Order(StringComparer.Ordinal))
                    + "'; place each clause in one region only";
        }

        // A retired region's id is not used again.
        var retired = template.Retired.Regions.FirstOrDefault(
            template.Regions.ContainsKey);

        if (retired is not null)
        {
            return $"region '{retired}' was retired and is used again";
        }

        // A clause only shows or leaves out its own parts.
        if (template.IsClause
            && template.Regions.Values.Any(
                region => region.Repeat is not null
                    || region.Clause is not null
                    || region.Clauses is not null
                    || region.Block is not null))
        {
            return
                "a clause cannot repeat or hold clauses or blocks; only show "
                    + "or leave out its parts";
        }

        if (template.IsClause && template.Companions.Count > 0)
        {
            return "a clause has no companions";
        }

        // A slot does not print a question that is only recorded.
        var dead = template.Slots
            .FirstOrDefault(slot => template.Field(slot.Value.Field)?.IsRecorded == true);

        if (dead.Key is not null)
        {
            return
                $"slot '{dead.Key}' prints '{dead.Value.Field}', a question "
                    + "recorded in the document and never printed";
        }

        // Only a clause version is published over another, so that is the
        // one it can give notice to.
        if (template.MustUpdate is { } superseding)
        {
            if (!template.IsClause)
            {
                return
                    "only a clause version can be marked must update";
            }

            if (string.IsNullOrWhiteSpace(superseding.Reason))
            {
                return
                    "a clause version marked must update says why";
            }
        }

        return null;
    }

    /// <summary>
    /// Tells how the template's Word template disagrees with its form:
    /// its terms, its numbered references, its regions and its slots.
    /// </summary>
    /// <param name="template">The template.</param>
    /// <param name="layout">Its Word template's document, read.</param>
    public static string? WordProblem(Template template, TemplateLayout layout)
    {
        var terms = TermsWordProblem(template, layout);

        if (terms is not null)
        {
            return terms;
        }

        var references = ReferencesProblem(template, layout);

        if (references is not null)
        {
            return references;
        }

        // The regions the Word template marks for this template.
        var own = layout.Regions
            .Where(region => region.TemplateId == template.Id)
            .ToList();

        // Any path containing '#' is refused in a template.
        var keyed = own.FirstOrDefault(
            region => region.Path.Contains('#', StringComparison.Ordinal));

        if (keyed is not null)
        {
            return
                $"region '{keyed.Path}' carries an item's key, which only a "
                    + "document has";
        }

        // Regions marked twice are found before undeclared ones. A region that is both marked
        // twice and undeclared is therefore reported as marked twice.
        var repeated = own
            .GroupBy(region => region.Path)
            .FirstOrDefault(group => group.Count() > 1);

        if (repeated is not null)
        {
            return $"region '{repeated.Key}' is in the Word template twice";
        }

        var undeclared = own.FirstOrDefault(
            region => !template.Regions.ContainsKey(region.Path));

        if (undeclared is not null)
        {
            return
                $"region '{undeclared.Path}' is in the Word template and not "
                    + "the form";
        }

        var unmarked = template.Regions.Keys.FirstOrDefault(
            id => own.All(region => region.Path != id));

        if (unmarked is not null)
        {
            return
                $"region '{unmarked}' is in the form and not the Word template";
        }

        var outside = own.FirstOrDefault(region => !region.InBody);

        if (outside is not null)
        {
            return
                $"region '{outside.Path}' is in a header, footer or text box, "
                    + "where Create cannot take it out or put it back";
        }

        var inline = own.FirstOrDefault(region => !region.Block);

        if (inline is not null)
        {
            return
                $"region '{inline.Path}' is inside a line of text; a region is "
                    + "whole paragraphs, rows or a table";
        }

        // This is checked after this template's own regions, so a foreign region is reported only
        // once the template's own marks pass.
        var foreign = layout.Regions.FirstOrDefault(
            region => region.TemplateId != template.Id);

        if (foreign is not null)
        {
            return
                $"region '{foreign.Path}' belongs to template "
                    + $"'{foreign.TemplateId}'";
        }

        foreach (var found in own)
        {
            // The checks above have already returned for any marked region the form does not
            // declare, so every path in own is a key here. If this loop ran before those checks,
            // the indexer could throw KeyNotFoundException.
            var region = template.Regions[found.Path];

            // A repeating region may not sit inside another repeat, nor
            // may a region holding clauses.
            var within = found.Within
                .Where(
                    id => template.Regions
                        .GetValueOrDefault(id)?.Repeat is not null)
                .ToList();

            if (region.Repeat is not null && within.Count > 0)
            {
                return
                    $"region '{found.Path}' repeats inside "
                        + $"'{within[0]}', which repeats already";
            }

            // This holds when either a single clause or a choice of clauses is set.
            if ((region.Clause ?? region.Clauses) is not null
                && within.Count > 0)
            {
                return
                    $"region '{found.Path}' holds clauses inside "
                        + $"'{within[0]}', which repeats";
            }

            // A repeat's rows are always filled, so a condition would not
            // stop them being shown; the condition belongs on a region
            // inside the row.
            if (region.Repeat is not null
                && found.InCell
                && region.When is not null)
            {
                return
                    $"region '{found.Path}' repeats table rows, which are "
                        + "always shown; put the condition on a region inside "
                        + "the row";
            }

            // within holds only regions with a Repeat, so the null-forgiving Repeat! holds. lists
            // is the set of lists this region sits inside; for example, inside a region repeating
            // for "parties" it is {"parties"}.
            var lists = within
                .Select(
                    id => template.Regions[id].Repeat!)
                .ToHashSet(StringComparer.Ordinal);

            // A condition or a block naming a list item's question stands
            // only inside the repeat for that list.
            if (region.When is { } shown
                && Conditions.FieldsIn(shown).FirstOrDefault(
                    field =>
                        ListAnswers.ListOf(template, field) is { } list
                        && !lists.Contains(list.Id))
                    is { } stray)
            {
                return
                    $"region '{found.Path}' is shown by '{stray}', a question "
                        + "of a list item it is not inside";
            }

            if ((region.Terms?.Values ?? Array.Empty<string>())
                    .SelectMany(words => BlockTerms.Fields(words))
                    .FirstOrDefault(
                        field =>
                            ListAnswers.ListOf(template, field) is { } list
                            && !lists.Contains(list.Id))
                    is { } stranded)
            {
                return
                    $"region '{found.Path}' says '{stranded}' in its block, "
                        + "a question of a list item it is not inside";
            }
        }

        // A slot printing an item's answer, or an item's number, sits in
        // the region that repeats for its list.
        foreach (var slot in template.Slots)
        {
            // When a slot prints an item's number, its Field names the list itself. Otherwise
            // ListOf finds the list whose item the Field names, and it stays null for a form
            // question, which may stand anywhere.
            var printed = slot.Value.PrintsItemNumber
                ? template.Field(slot.Value.Field)
                : ListAnswers.ListOf(template, slot.Value.Field);

            // A slot with no entry in SlotWithin counts as inside no region, so it is refused when
            // it prints an item's answer.
            if (printed is not null
                && !(layout.SlotWithin
                        .GetValueOrDefault(slot.Key) ?? Array.Empty<string>())
                    .Any(
                        id => template.Regions
                            .GetValueOrDefault(id)?.Repeat
                            == printed.Id))
            {
                return
                    $"slot '{slot.Key}' prints '{slot.Value.Field}', a "
                        + $"question of each item of '{printed.Id}', "
                        + "outside the region that repeats for it";
            }
        }

        // A clause is placed into a document whose page layout and lists
        // are its own, so a clause brings neither.
        if (template.IsClause && layout.NotForAClause.Count > 0)
        {
            return
                "a clause is placed into documents whose page layout and "
                    + "lists are theirs, and this one has "
                    + string.Join(" and ", layout.NotForAClause);
        }

        return null;
    }

    /// <summary>
    /// The questions the template's logic reads: those its conditions and
    /// calculations name, the lists its regions repeat for, the clause
    /// choices its regions hold, and each list whose item a slot prints.
    /// </summary>
    /// <param name="template">The template.</param>
    public static IReadOnlySet<string> UsedByLogic(Template template)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);

        foreach (var region in template.Regions.Values)
        {
            used.UnionWith(Conditions.FieldsIn(region.When));

            if (region.Repeat is { } repeat)
            {
                used.Add(repeat);
            }

            if (region.Clauses is { } clauses)
            {
                used.Add(clauses);
            }
        }

        foreach (var field in template.Fields)
        {
            used.UnionWith(Conditions.FieldsIn(field.When));

            foreach (var item in field.Fields)
            {
                used.UnionWith(Conditions.FieldsIn(item.When));

                // An item's calculations count as well as its conditions.
                if (item.Compute is { } itemCompute)
                {
                    used.UnionWith(Calculations.Inputs(itemCompute));
                }
            }

            if (field.Compute is { } compute)
            {
                used.UnionWith(Calculations.Inputs(compute));
            }
        }

        foreach (var list in template.Fields.Where(field => field.Type == "list"))
        {
            // A slot that prints an item's answer marks the list as used, not the item.
            if (template.Slots.Values.Any(
                slot => list.Fields.Any(item => item.Id == slot.Field)))
            {
                used.Add(list.Id);
            }
        }

        return used;
    }

    /// <summary>
    /// Tells which question is asked only when it is answered, through
    /// the questions its condition names, among one group of questions.
    /// </summary>
    /// <param name="fields">The group's questions.</param>
    private static string? Cycle(IReadOnlyList<TemplateField> fields)
    {
        // Questions that share an id collapse to the first one declared, so the conditions of the
        // later ones are not walked here.
        var byId = fields
            .GroupBy(field => field.Id)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.Ordinal);

        var state = new Dictionary<string, int>(StringComparer.Ordinal);
        string? found = null;

        bool Visit(string id)
        {
            // A condition naming a question outside this group ends the chain.
            if (!byId.TryGetValue(id, out var field))
            {
                return false;
            }

            // This uses the same colouring as the calculation walk: 1 is on the current path of
            // conditions, 2 is already cleared.
            switch (state.GetValueOrDefault(id))
            {
                case 1:
                    found = id;
                    return true;
                case 2:
                    return false;
            }

            state[id] = 1;

            if (Conditions.FieldsIn(field.When).Any(Visit))
            {
                return true;
            }

            state[id] = 2;
            return false;
        }

        // found is set only on the path that returned true, so it names the question met twice.
        return fields.Any(field => Visit(field.Id))
            ? found
            : null;
    }
}
