using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>One clause's place in one playbook: the Standard, whether the clause is approved, needs someone's approval or is not
/// approved, who approves it, and the rule's note.</summary>
public sealed record PlaybookVerdict(string Playbook, string Name, bool Sample, string? Topic, string Verdict, string Standard, string? By, string? Note)
{
}

/// <summary>The people's playbooks and what they say about one clause.
///
/// A playbook holds, for a few templates and a few clauses, what this one will do about each variant: the Standard, the ones that are
/// fine as they are, the ones that come to someone, and a note about why.</summary>
public static class Playbooks
{
    /// <summary>The clause is the rule's Standard.</summary>
    public const string Standard = "standard";

    /// <summary>One of the variants the rule approves.</summary>
    public const string Approved = "approved";

    /// <summary>One of the variants that are allowed, but that someone is to approve.</summary>
    public const string NeedsApproval = "needsApproval";

    /// <summary>Not on any of the rule's lists.</summary>
    public const string NotApproved = "notApproved";

    /// <summary>The playbook that applies to one template, or none.
    ///
    /// A playbook that has any problems applies to no template.</summary>
    public static Playbook? For(IReadOnlyList<Playbook> playbooks, string? templateId,
        ITemplateLibrary library) => templateId is null || playbooks is null ? null
        : playbooks.FirstOrDefault(playbook => playbook.Templates.Contains(templateId, System.StringComparer.Ordinal)
            && Problems(playbook, playbooks, library).Count == 0);

    /// <summary>What the playbook says about one clause, or nothing when no rule that holds names the clause or its family.</summary>
    public static PlaybookVerdict? Verdict(Playbook playbook, ITemplateLibrary library, string clauseId, AnswerScope scope)
    {
        // Rules are tried in order, and the first one that names the clause (or any clause of its
        // family) and whose condition holds decides. So a variant the rule never lists still gets
        // a verdict through its family.
        var family = FamilyOf(library, clauseId);
        var rule = playbook.Rules.FirstOrDefault(rule => rule.Named.Any(named => named == clauseId
            || (family is not null && FamilyOf(library, named) == family)) && (rule.When is null || Conditions.Holds(rule.When, scope)));
        if (rule is null)
        {
            return null;
        }

        var approval = rule.NeedsApproval.FirstOrDefault(each => each.Clause == clauseId);
        // The checks go Standard, then Approved, then NeedsApproval, so a clause on more than one
        // list gets the first. A clause matched only through its family falls to NotApproved.
        var verdict = rule.Standard == clauseId ? Standard
            : rule.Approved.Contains(clauseId, System.StringComparer.Ordinal) ? Approved
            : approval is not null ? NeedsApproval
            : NotApproved;
        // By is set only when the clause is on the rule's NeedsApproval list.
        return new PlaybookVerdict(playbook.Id, playbook.Name, playbook.Sample, rule.Topic, verdict, rule.Standard, approval?.By, rule.Note);
    }

    /// <summary>The Standard clause of the variant the person is writing, when the playbook names one in the same family. When the
    /// playbook has nothing about it the answer's own clause is what is returned.</summary>
    public static string StandardFor(Playbook playbook, ITemplateLibrary library, string clauseId, AnswerScope scope)
    {
        var verdict = Verdict(playbook, library, clauseId, scope);
        // The Standard is swapped in only when it is a clause in the library and shares a family
        // with clauseId. A clause the library lacks has no family, so it comes back unchanged.
        return verdict is not null && verdict.Standard != clauseId && library.Find(verdict.Standard) is { IsClause: true } standard
            && FamilyOf(library, verdict.Standard) is { } group && group == FamilyOf(library, clauseId) ? verdict.Standard : clauseId;
    }

    /// <summary>What is wrong with one playbook: nothing when it is consistent and everything it names is in the library, one sentence
    /// each when it is not.</summary>
    public static IReadOnlyList<string> Problems(Playbook playbook, IReadOnlyList<Playbook> all, ITemplateLibrary library)
    {
        var problems = new List<string>();
        var label = string.IsNullOrWhiteSpace(playbook.Name) ? playbook.Id : playbook.Name;
        if (string.IsNullOrWhiteSpace(playbook.Id) || string.IsNullOrWhiteSpace(playbook.Name))
        {
            problems.Add("Every playbook needs a name.");
        }

        // The count includes this playbook itself, so more than one means a duplicate, and each of
        // the duplicates reports it.
        if (all.Count(other => other.Id == playbook.Id) > 1)
        {
            problems.Add($"Two playbooks are both {label}.");
        }

        if (playbook.Templates.Count == 0)
        {
            problems.Add($"{label} applies to no template.");
        }

        foreach (var templateId in playbook.Templates)
        {
            // An id that finds a clause rather than a template counts as missing. The checks below
            // need a template, so they are skipped for it.
            if (library.Find(templateId) is not { } template || template.IsClause)
            {
                problems.Add($"{label} names the template {templateId}, which the library does not offer.");
                continue;
            }

            // Both overlapping playbooks see each other and both get this problem, so For gives
            // the template to neither. Only the first other playbook is named.
            if (all.FirstOrDefault(other => other.Id != playbook.Id && other.Templates.Contains(templateId, System.StringComparer.Ordinal)) is { } also)
            {
                problems.Add($"{template.Name} is in both {label} and {also.Name}; a template follows one playbook.");
            }

            // Every field that any rule's condition reads must be asked by every template the
            // playbook names.
            foreach (var field in playbook.Rules.SelectMany(rule => Conditions.FieldsIn(rule.When)).Distinct(System.StringComparer.Ordinal))
            {
                if (ListAnswers.AnyField(template, field) is null)
                {
                    problems.Add($"{label} asks about {field}, which {template.Name} does not ask.");
                }
            }
        }

        foreach (var rule in playbook.Rules)
        {
            var topic = string.IsNullOrWhiteSpace(rule.Topic) ? "A rule" : rule.Topic;
            if (string.IsNullOrWhiteSpace(rule.Topic))
            {
                problems.Add($"A rule of {label} needs a topic.");
            }

            if (string.IsNullOrWhiteSpace(rule.Standard))
            {
                problems.Add($"{topic} in {label} needs a standard clause.");
            }

            // Blank ids are skipped here, and each unknown id is reported once. Repeats are caught
            // by the check below.
            foreach (var named in rule.Named.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(System.StringComparer.Ordinal))
            {
                if (library.Find(named) is not { IsClause: true })
                {
                    problems.Add($"{topic} in {label} names {named}, which is not a clause the library offers.");
                }
            }

            if (!string.IsNullOrWhiteSpace(rule.Family))
            {
                foreach (var named in rule.Named.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(System.StringComparer.Ordinal))
                {
                    // Naming the family's own clause is allowed. An id the library does not have
                    // was already reported above, so it is not reported again here.
                    if (named != rule.Family && library.Find(named) is { IsClause: true } variant && variant.PositionOf != rule.Family)
                    {
                        problems.Add($"{topic} in {label} names {variant.Name}, which is not a variant of its clause.");
                    }
                }
            }

            if (rule.Named.GroupBy(id => id, System.StringComparer.Ordinal).Any(group => group.Count() > 1))
            {
                problems.Add($"{topic} in {label} names one clause twice.");
            }

            if (rule.NeedsApproval.Any(approval => string.IsNullOrWhiteSpace(approval.By)))
            {
                problems.Add($"{topic} in {label} needs to say who approves.");
            }
        }

        // Topics are grouped ignoring case in the current culture, so "Liability" and "liability"
        // share one order of rules.
        foreach (var pair in playbook.Rules.GroupBy(rule => rule.Topic, System.StringComparer.CurrentCultureIgnoreCase))
        {
            // A condition set is read top to bottom and the first one that holds wins, so a rule under another that always applies is
            // one nobody will ever read.
            var group = pair.ToList();
            // Only the first rule without a condition matters. Any rule after it under the same
            // topic can never be reached.
            var catchAll = group.FindIndex(rule => rule.When is null);
            if (catchAll >= 0 && catchAll < group.Count - 1)
            {
                problems.Add($"{pair.Key} in {label} has a rule after one that always applies, so it never does.");
            }
        }

        return problems;
    }

    /// <summary>What is wrong with a set of playbooks between them.</summary>
    public static IEnumerable<string> Problems(IReadOnlyList<Playbook> playbooks, ITemplateLibrary library) =>
        playbooks.SelectMany(playbook => Problems(playbook, playbooks, library)).Distinct(System.StringComparer.Ordinal);

    /// <summary>Whether two readings of the playbooks file say different things, compared as the JSON they serialize to.</summary>
    public static bool Changed(IReadOnlyList<Playbook> before, IReadOnlyList<Playbook> after) =>
        JsonSerializer.Serialize(before, CreateJson.Options) != JsonSerializer.Serialize(after, CreateJson.Options);

    /// <summary>
    /// A clause's family is the clause it is a position of, or its own id when it is a position of
    /// none. Anything that is not a clause in the library has no family, so it matches a rule only
    /// by its exact id.
    /// </summary>
    private static string? FamilyOf(ITemplateLibrary library, string clauseId) =>
        library.Find(clauseId) is not { IsClause: true } clause ? null : clause.PositionOf ?? clause.Id;
}
