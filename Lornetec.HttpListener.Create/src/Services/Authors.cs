using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>One person the document can be written for, with why Create offers them.</summary>
public sealed record AuthorChoice
{
    public const string You = "you";
    public const string WorksFor = "worksFor";
    public const string Manager = "manager";
    public const string Recent = "recent";

    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Office { get; init; } = string.Empty;

    /// <summary><see cref="You"/>, <see cref="WorksFor"/>, <see cref="Manager"/> or <see cref="Recent"/>.</summary>
    public required string Reason { get; init; }
}

public static class Authors
{
    /// <summary>The role names that mean "I write this for somebody else".</summary>
    public static readonly IReadOnlyList<string> AssistantTitles =
        ["Legal Secretary", "Personal Assistant", "Executive Assistant", "PA"];

    /// <summary>
    /// Whole words only, ignoring case: "Senior Legal Secretary" and "pa" match, but "Paralegal"
    /// does not, because "PA" is followed there by a letter. Each title is escaped before it joins
    /// the pattern.
    /// </summary>
    private static readonly Regex AssistantTitle = new(
        @"\b(" + string.Join('|', AssistantTitles.Select(Regex.Escape)) + @")\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The entity paths that ask who the document is written for.</summary>
    public static readonly IReadOnlySet<string> Paths = new HashSet<string>(StringComparer.Ordinal)
    {
        "user.manager", "representative(author)", "signature(author)", "signature(author, office)",
    };

    /// <summary>Does choosing these people mean writing for somebody else?</summary>
    public static bool TypesForOthers(PersonRecord person) =>
        AssistantTitle.IsMatch(person.Title ?? string.Empty);

    /// <summary>
    /// Everybody this firm can be writing <paramref name="user"/>'s documents for, in the
    /// order they are offered: themselves, then who they work for, then their immediate
    /// manager, then whoever recent documents were written for.
    /// </summary>
    /// <remarks>Empty when nobody is picked.</remarks>
    public static IReadOnlyList<AuthorChoice> ChoicesFor(
        PersonRecord? user, IFirmDirectory directory, IEnumerable<string> recentAuthorIds)
    {
        if (user is null)
            return Array.Empty<AuthorChoice>();
        // The picked person is always offered first. Their id is seeded into the offered set, so
        // they never come back as someone they work for, their manager or a recent author.
        var choices = new List<AuthorChoice> { Choice(user, AuthorChoice.You) };
        var offered = new HashSet<string>(StringComparer.Ordinal) { user.Id };
        // A null WorksFor list is treated as empty.
        foreach (var id in user.WorksFor ?? Array.Empty<string>())
            Add(directory, id, AuthorChoice.WorksFor, choices, offered);
        Add(directory, user.ManagerId, AuthorChoice.Manager, choices, offered);
        foreach (var id in recentAuthorIds)
            Add(directory, id, AuthorChoice.Recent, choices, offered);
        return choices;
    }

    /// <summary>
    /// The person a fresh session writes for before anyone has said otherwise: the picked
    /// person themselves, unless they write for others, in which case it is the first other
    /// choice the directory still knows, falling back to the picked person.
    /// </summary>
    /// <remarks>Empty when nobody is picked.</remarks>
    public static PersonRecord? DefaultFor(
        PersonRecord? user, IFirmDirectory directory, IEnumerable<string> recentAuthorIds)
    {
        if (user is null || !TypesForOthers(user))
            return user;
        // Skip(1) drops the picked person's own entry. When nobody else is left, the picked person
        // is the default.
        return ChoicesFor(user, directory, recentAuthorIds)
            .Skip(1)
            .Select(choice => directory.Find(choice.Id))
            .FirstOrDefault(found => found is not null) ?? user;
    }

    /// <summary>
    /// The name typed into this document's author fields, matched against the directory, or
    /// <c>null</c> when those fields have not been answered with exactly one name the
    /// directory recognises as exactly one person.
    /// </summary>
    /// <remarks>
    /// Only the name before a comma or the first new line counts.
    /// </remarks>
    public static PersonRecord? NamedIn(
        Configuration.Template template, IReadOnlyDictionary<string, string> answers, IFirmDirectory directory)
    {
        // Only fields bound to author paths count, and blank answers are dropped. Names equal
        // apart from case count once, so "A B, Partner" and "a b" still give a single name.
        var named = template.Fields
            .Where(field => field.Binding?.EntityPath is { } path && Paths.Contains(path))
            .Select(field => answers.GetValueOrDefault(field.Id))
            .Select(LeadingName)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Two different names give null, and so does one name that two directory people share.
        return named.Count == 1 && Named(named[0], directory) is [var person] ? person : null;
    }

    /// <summary>
    /// The workflow's own question the picked name answers: the first person field bound to
    /// one of <see cref="Paths"/>, or <c>null</c> when this workflow has none.
    /// </summary>
    public static Configuration.TemplateField? Question(Configuration.Template template) =>
        template.Fields.FirstOrDefault(field => field.Type == "person" && field.Binding?.EntityPath is { } path && Paths.Contains(path));

    /// <summary>
    /// The directory people <paramref name="answer"/> names, at most two of them, so that a
    /// name two people share can be told apart from a name only one person has.
    /// </summary>
    public static IReadOnlyList<PersonRecord> Named(string? answer, IFirmDirectory directory)
    {
        var name = LeadingName(answer);
        // Two matches are enough to tell a shared name from a unique one. Directory names are
        // trimmed and compared ignoring case.
        return name.Length == 0 ? [] : directory.People()
            .Where(person => string.Equals(person.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase))
            .Take(2).ToList();
    }

    /// <summary>
    /// Cuts at the first new line, then at the first comma. "A B, Partner\r\nOffice" gives "A B",
    /// because Trim also removes a trailing carriage return.
    /// </summary>
    private static string LeadingName(string? value) =>
        (value ?? string.Empty).Split('\n', 2)[0].Split(',', 2)[0].Trim();

    private static void Add(IFirmDirectory directory, string? id, string reason,
        List<AuthorChoice> choices, HashSet<string> offered)
    {
        // An id is marked offered even when the directory cannot find it. So the first reason
        // wins, and no one is listed twice: someone who is both a manager and a recent author
        // appears only as manager.
        if (id is null || !offered.Add(id))
            return;
        // A reference that is gone from the directory is not an offer.
        if (directory.Find(id) is { } person)
            choices.Add(Choice(person, reason));
    }

    private static AuthorChoice Choice(PersonRecord person, string reason) => new()
    {
        Id = person.Id,
        Name = person.Name,
        Title = person.Title ?? string.Empty,
        Office = person.Office ?? string.Empty,
        Reason = reason,
    };
}
