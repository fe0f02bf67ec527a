/*
 * Resolves addressee bindings from the matter's contacts. Resolve turns "contacts" into one text
 * block of all "to" contacts, and "salutation(recipients)" into the first "to" contact's
 * salutation. ResolveItems gives one item per contact, "to" contacts for "contacts" and "cc"
 * contacts for CopiedIn. With no matter, or for any other path, both return null.
 */
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Who the document is addressed to, from the matter's contacts.
/// </summary>
public sealed class ContactsResolver : IBindingResolver
{
    public const string CopiedIn = "contacts(cc)";

    public string Id => "contacts";
    public string Label => "Matter contacts";
    public IReadOnlyCollection<string> Paths { get; } = ["contacts", CopiedIn, "salutation(recipients)"];

    public string? Resolve(string entityPath, BindingContext context) => (entityPath, context.Matter) switch
    {
        ("contacts", { } matter) => RecipientBlock(matter),
        ("salutation(recipients)", { } matter) =>
            matter.Contacts.FirstOrDefault(contact => contact.Role == "to")?.Salutation,
        _ => null,
    };

    public IReadOnlyList<IReadOnlyDictionary<string, string>>? ResolveItems(string entityPath, BindingContext context)
    {
        var role = entityPath switch { "contacts" => "to", CopiedIn => "cc", _ => null };
        return role is not null && context.Matter is { } matter
            ? [.. matter.Contacts.Where(contact => contact.Role == role).Select(contact => contact.AsItem())]
            : null;
    }

    /// <summary>
    /// Each "to" contact becomes its name, organisation and address lines joined by single new
    /// lines, and contacts are separated by a blank line.
    /// </summary>
    private static string RecipientBlock(MatterRecord matter) => Prefill.Joined("\n\n",
        matter.Contacts.Where(contact => contact.Role == "to")
            .Select(contact => Prefill.Joined("\n", [contact.Name, contact.Organisation, .. contact.Address]))
            .ToArray());
}
