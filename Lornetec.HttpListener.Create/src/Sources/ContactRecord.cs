namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// A person linked to a matter as a source reports it: who it is and how a document
/// addresses them.
/// </summary>
public sealed class ContactRecord
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    /// how a document should address the contact; empty when the source keeps none
    public string Salutation { get; init; } = string.Empty;

    public string Organisation { get; init; } = string.Empty;

    /// <summary>
    /// AsItem drops blank lines and joins the rest with newlines; Id, Role and SourceId are not in
    /// the item.
    /// </summary>
    public IReadOnlyList<string> Address { get; init; } = [];

    public string Email { get; init; } = string.Empty;

    /// how it is related to the matter
    public string Role { get; init; } = "to";

    /// which source read the contact
    public string SourceId { get; init; } = "outlook";

    /// what a lawyer's <c>Contact(s)</c> index reads back.
    public IReadOnlyDictionary<string, string> AsItem() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["name"] = Name,
        ["organisation"] = Organisation,
        ["address"] = string.Join("\n", Address.Where(line => !string.IsNullOrWhiteSpace(line))),
        ["email"] = Email,
        ["salutation"] = Salutation,
    };
}
