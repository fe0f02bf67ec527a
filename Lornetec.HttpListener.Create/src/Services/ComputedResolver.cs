using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Facts that are worked out rather than stored.
/// </summary>
public sealed class ComputedResolver : IBindingResolver
{
    private const string Salutation = "salutation(";

    public string Id => "computed";
    public string Label => "Worked out by Create";

    public IReadOnlyCollection<string> Paths { get; } = ["today", "preparedFor(client)"];

    /// <summary>
    /// "salutation(recipients)" is excluded because ContactsResolver lists it.
    /// </summary>
    public bool Answers(string entityPath) =>
        Paths.Contains(entityPath) || SalutationListOf(entityPath) is not null;

    /// <summary>The list a salutation is worked out from, or <c>null</c> when the path is not one of these.</summary>
    public static string? SalutationListOf(string entityPath) =>
        entityPath.StartsWith(Salutation, StringComparison.Ordinal) && entityPath.EndsWith(')')
            ? entityPath[Salutation.Length..^1].Trim() is { Length: > 0 } list
                && list != "recipients" ? list : null
            : null;

    public string? Resolve(string entityPath, BindingContext context)
    {
        var matter = context.Matter;
        // "today" gives the day without a leading zero and the month's name in the context's
        // culture. For the client line, any client role other than "defendant", null included,
        // reads "Plaintiff". A blank client name or no proceeding gives null.
        return entityPath switch
        {
            // The date as a person would read it.
            "today" => context.Now.ToString("d MMMM yyyy", context.Culture),

            // The client, and which side of the proceeding they are on.
            "preparedFor(client)" => matter?.Proceeding is { } proceeding && !string.IsNullOrWhiteSpace(matter.ClientName)
                ? matter.ClientName + ", " + (proceeding.ClientRole == "defendant" ? "Defendant" : "Plaintiff")
                : null,
            _ => null,
        };
    }
}
