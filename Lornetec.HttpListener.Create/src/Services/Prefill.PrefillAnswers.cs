/*
 * Builds the prefilled answers for a template from the current user, a chosen or default author
 * and an optional matter. For runs each bound field through the resolver registry, and hands list
 * fields to ListOf, which turns the returned records into numbered list items. A blank result
 * falls back to the field's default or leaves the field out. The same call maps the matter's
 * contacts to recipients and lists the author choices. Answers are tagged with a source by
 * SourceOf and with a time from a single clock reading.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class Prefill
{
    public PrefillResult For(Template template, string? matterId, string? authorId = null,
                             IReadOnlyList<string>? recentAuthorIds = null)
    {
        // The clock is read once, so every fetched answer carries the same HH:mm stamp and the
        // binding context's Now matches it.
        var now = _clock.GetLocalNow();
        var fetchedAt = now.ToString("HH:mm", _culture);
        var user = _directory.CurrentUser();
        var recent = recentAuthorIds ?? Array.Empty<string>();
        // A null authorId, or a lookup that yields null, falls back to Authors.DefaultFor, which
        // works from the current user and the recent author ids.
        var author = (authorId is null ? null : _directory.Find(authorId)) ?? Authors.DefaultFor(user, _directory, recent);
        var matter = matterId is null ? null : _matters.Find(matterId);

        // With no matter this is an empty list, not null; Joined drops blank address parts, so "1
        // High St", "", "Leeds" becomes "1 High St, Leeds".
        var recipients = matter?.Contacts.Select(contact => new PrefilledRecipient
        {
            Id = contact.Id, Name = contact.Name, Organisation = contact.Organisation,
            AddressLine = Joined(", ", contact.Address.ToArray()), Role = contact.Role, SourceId = contact.SourceId,
        }).ToList() ?? new List<PrefilledRecipient>();

        var context = new BindingContext
        {
            Directory = _directory, User = user, Author = author, Matter = matter, Now = now, Culture = _culture, PartyRoles = _partyRoles,
        };

        var answers = new List<PrefilledAnswer>();
        foreach (var field in template.Fields)
        {
            // Unbound fields get null and take the default branch below; "list" fields get their
            // records serialised by ListOf, and every other type gets a single resolved string.
            var value = field.Binding is null
                ? null
                : field.Type == "list"
                    ? ListOf(field, _resolvers.ResolveItems(field.Binding.EntityPath, context), matter?.SourceId)
                    : _resolvers.Resolve(field.Binding.EntityPath, context);

            if (string.IsNullOrWhiteSpace(value))
            {
                // No value -- keep the template's own default, if it has one, and tag it `template`: the
                // user typed nothing, this is what the template brings along.
                if (field.Default is not null)
                    answers.Add(new PrefilledAnswer { FieldId = field.Id, Value = field.Default,
                                                      Source = "template", FetchedAt = string.Empty });
                continue;   // Otherwise leave it blank: a binding with nothing bound shouldn't clobber the placeholder.
            }

            // For example, a binding whose SourceId is "matter" is tagged with the matter's own
            // SourceId when one is set.
            answers.Add(new PrefilledAnswer
            {
                FieldId = field.Id,
                Value = value,
                Source = SourceOf(field.Binding!, matter),
                // A computed fact (today's date, the author's name) isn't fetched from anywhere.
                FetchedAt = field.Binding!.SourceId == "computed" ? string.Empty : fetchedAt,
            });
        }

        return new PrefillResult
        {
            Answers = answers,
            Recipients = recipients,
            AuthorId = author?.Id,
            Authors = Authors.ChoicesFor(user, _directory, recent),
        };
    }

    /// <summary>
    /// Null or empty records give null, so the caller treats the list like any blank value. Item
    /// ids follow position: "m1", "m2" and so on. A question bound to "item.name" reads
    /// record["name"], and blank values are left out of the item. An item carries an ItemFrom only
    /// when the list has People, a sourceId is given and the record holds both "role" and "name".
    /// </summary>
    internal static string? ListOf(TemplateField list, IReadOnlyList<IReadOnlyDictionary<string, string>>? records,
                                   string? sourceId = null) =>
        records is [_, ..]
            ? ListAnswers.ToAnswer(records.Select((record, index) => new ListAnswerItem("m" + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                (
                    from question in list.Fields
                    let path = question.Binding?.EntityPath
                    // A question not bound to an item field keeps its own default.
                    let value = path is not null && path.StartsWith(ItemPath, StringComparison.Ordinal)
                        ? record.GetValueOrDefault(path[ItemPath.Length..])
                        : question.Default
                    where !string.IsNullOrWhiteSpace(value)
                    select (question.Id, value))
                    .ToDictionary(pair => pair.Id, pair => pair.value!, StringComparer.Ordinal),
                list.People is not null && sourceId is not null
                          && record.TryGetValue("role", out var role) && record.TryGetValue("name", out var name)
                    ? new ItemFrom(sourceId, PeopleSearch.PartyId(new PartyRecord { Role = role, Name = name }), NonEmpty(record, "id"), NonEmpty(record, "number"))
                    : null)))
            : null;

    /// <summary>
    /// Gives null for a missing key or a whitespace-only value, so ItemFrom never receives a blank
    /// id or number.
    /// </summary>
    private static string? NonEmpty(IReadOnlyDictionary<string, string> record, string key) =>
        record.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    internal static string Joined(string separator, params string[] parts) =>
        string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)));

    // Matter-backed bindings take the matter's own source, where there is one; any other binding
    // keeps its own.
    private static string SourceOf(TemplateBinding binding, MatterRecord? matter) =>
        binding.SourceId switch { "imanage" or "sharepoint" or "matter" => matter?.SourceId ?? binding.SourceId, _ => binding.SourceId };
}
