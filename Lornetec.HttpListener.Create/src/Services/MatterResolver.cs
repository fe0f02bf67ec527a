using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Facts that come from the matter the document is for.
/// </summary>
public sealed class MatterResolver : IBindingResolver
{
    /// <summary>
    /// A binding to one of a matter's own custom fields, entityPath
    /// <c>matter.custom.&lt;name&gt;</c>.
    /// </summary>
    public const string CustomPrefix = "matter.custom.";

    /// <summary>
    /// The prefix carries the opening bracket, so the bare "matter.parties" is never read as a role
    /// path.
    /// </summary>
    private const string PartiesInRole = "matter.parties(";
    private const string DealParties = "matter.parties";

    public IReadOnlyCollection<string> Paths { get; }

    public IReadOnlyCollection<string> Prefixes { get; }

    /// <summary>
    /// ProceedingRoles is static, so it is filled before any instance is built, even though it is
    /// declared below.
    /// </summary>
    public MatterResolver()
    {
        Prefixes = [CustomPrefix];
        Paths =
        [
            "matter.client.name", "matter.client.number", "matter.number",
            "matter.reference", "matter.description", "matter.practiceArea",
            "matter.proceeding.court", "matter.proceeding.division", "matter.proceeding.number",
            .. ProceedingRoles.Keys,
            // The parties themselves, any number of them.
            DealParties,
        ];
    }

    /// <summary>The role each proceeding path lists the parties of.</summary>
    private static readonly Dictionary<string, string> ProceedingRoles = new(StringComparer.Ordinal)
    {
        ["matter.proceeding.plaintiffs"] = "plaintiff",
        ["matter.proceeding.defendants"] = "defendant",
        ["matter.proceeding.applicants"] = "applicant",
        ["matter.proceeding.respondents"] = "respondent",
    };

    public string Id => "matter";
    public string Label => "Matter system";

    /// <summary>A custom field's name: up to 40 ASCII letters and digits, starting with a letter.</summary>
    public static bool IsCustomName(string? name) => name is { Length: > 0 and <= 40 }
        && char.IsAsciiLetter(name[0]) && name.All(char.IsAsciiLetterOrDigit);

    /// <summary><paramref name="entityPath"/>'s custom-field name, or <c>null</c> when it is not one</summary>
    public static string? CustomName(string entityPath) =>
        entityPath.StartsWith(CustomPrefix, StringComparison.Ordinal)
            && IsCustomName(entityPath[CustomPrefix.Length..])
        ? entityPath[CustomPrefix.Length..] : null;

    // Custom fields and roles are asked for by name, so they have no fixed paths to list.
    public bool Answers(string entityPath) =>
        Paths.Contains(entityPath) || CustomName(entityPath) is not null || RoleOf(entityPath) is not null;

    /// <summary>
    /// The role named in <c>matter.parties(role)</c>, or <c>null</c> when the path is not one
    /// of these or names no role.
    /// </summary>
    public static string? RoleOf(string entityPath) =>
        entityPath.StartsWith(PartiesInRole, StringComparison.Ordinal) && entityPath.EndsWith(')')
            ? entityPath[PartiesInRole.Length..^1].Trim() is { Length: > 0 } role ? role : null : null;

    /// <summary>
    /// Unlike proceeding lists, which use a fixed role, these roles are matched through the
    /// configured party roles.
    /// </summary>
    private static IEnumerable<PartyRecord> InRole(MatterRecord matter, string role, BindingContext context) =>
        matter.Parties.Where(party =>
            Configuration.PartyRole.Matches(party.Role, role, context.PartyRoles));

    public string? Resolve(string entityPath, BindingContext context)
    {
        var matter = context.Matter;
        // Proceeding role paths are checked before the switch. Each party gets its own line as
        // name and number, and there is no value without a proceeding.
        if (ProceedingRoles.TryGetValue(entityPath, out var emittedRole))
            return matter?.Proceeding is { } proceeding
                ? Prefill.Joined("\n", proceeding.InRole(emittedRole).Select(party => Prefill.Joined(" ", party.Name, party.Number)).ToArray())
                : null;
        // A custom field the matter lacks gives null.
        if (CustomName(entityPath) is { } customName)
            return matter?.Custom.GetValueOrDefault(customName);
        // "matter.parties( buyer )" asks for role "buyer". Empty brackets name no role and are not
        // answered here.
        if (RoleOf(entityPath) is { } role)
            return matter is null ? null
                : Prefill.Joined("\n", InRole(matter, role, context).Select(party => party.Name).ToArray());
        return entityPath switch
        {
            "matter.client.name" => matter?.ClientName,
            "matter.client.number" => matter?.ClientNumber,
            "matter.number" => matter?.Number,
            "matter.reference" => matter?.Reference,
            "matter.description" => matter?.Description,
            "matter.practiceArea" => matter?.PracticeArea,
            "matter.proceeding.court" => matter?.Proceeding?.Court,
            "matter.proceeding.division" => matter?.Proceeding?.Division,
            "matter.proceeding.number" => matter?.Proceeding?.Number,
            // Every party on the matter, one name per line.
            DealParties => matter is null ? null
                : Prefill.Joined("\n", matter.Parties.Select(party => party.Name).ToArray()),
            _ => null,
        };
    }

    /// <summary>
    /// The same sources as Resolve, as one item per party, for repeating sections. Single-value
    /// paths give null.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>>? ResolveItems(string entityPath, BindingContext context)
    {
        var matter = context.Matter;
        if (ProceedingRoles.TryGetValue(entityPath, out var emittedRole))
            return matter?.Proceeding is { } proceeding
                ? proceeding.InRole(emittedRole).Select(party => party.AsItem()).ToList() : null;
        if (RoleOf(entityPath) is { } role)
            return matter is null ? null
                : [.. InRole(matter, role, context).Select(party => party.AsItem())];
        // The parties as items, one per party, in order.
        if (entityPath != DealParties || matter is null) return null;
        // Items keep the matter's party order.
        return matter.Parties.Select(party => party.AsItem()).ToList();
    }
}
