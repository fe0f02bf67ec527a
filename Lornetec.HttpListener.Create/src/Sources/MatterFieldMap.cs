using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// Which source cell each matter field reads: a map from the matter's fields (and the firm's
/// own <c>custom.*</c> fields) to source expressions, with an optional key expression for the
/// matter's id in its source's own system.
/// </summary>
public sealed class MatterFieldMap
{
    /// the number a lawyer finds a matter by (the one field a map must name).
    public const string Number = "number";

    public const string Description = "description";

    /// the client the matter belongs to.
    public const string ClientName = "client.name";

    public const string ClientNumber = "client.number";

    public const string PracticeArea = "practiceArea";

    /// the firm's own reference for the matter.
    public const string Reference = "reference";

    /// where the matter's folder is; left unmapped or empty, the matter has none.
    public const string Folder = "folder";

    /// the connection the matter belongs to, named by its id or its label, or any other
    /// key, which is kept as given; left unmapped, the source's own connection.
    public const string Connection = "connection";

    /// the field's namespace: custom.referral-number fills the matter's referral-number.
    public const string CustomPrefix = "custom.";

    /// the row flag that, with the row's name equal to its number, marks a matter the
    /// workspace named after its number.
    public const string NumberedByNameField = "numberedByName";

    /// <summary>
    /// the fixed targets besides custom.* ones, in the order the Problems message lists them.
    /// </summary>
    public static readonly IReadOnlyList<string> Targets =
    [Number, Description, ClientName, ClientNumber, PracticeArea, Reference, Folder, Connection];

    private readonly IReadOnlyDictionary<string, SourceExpression> _map;
    /// <summary>
    /// null when no key expression is configured; ToMatter then uses the row's own key.
    /// </summary>
    private readonly SourceExpression? _key;

    private MatterFieldMap(IReadOnlyDictionary<string, SourceExpression> map, SourceExpression? key)
    {
        _map = map;
        _key = key;
    }

    /// every cell the map reads, its key's included.
    public IReadOnlyList<(string Column, string? Field)> Reads =>
        _map.Values.Append(_key)
            .OfType<SourceExpression>()
            .SelectMany(expression => expression.Reads)
            .Distinct()
            .ToList();

    /// whether the map fills a target.
    public bool Maps(string target) => _map.ContainsKey(target);

    /// the map as configured, or null when it lacks number, names a field Create does not
    /// fill or holds an expression that does not parse (Problems says why).
    public static MatterFieldMap? Parse(
        IReadOnlyDictionary<string, string> map,
        string? key = null)
    {
        // Parse applies the same rules Problems reports but stops at the first one and gives no
        // reason; a key that does not parse rejects the whole map.
        if (!map.ContainsKey(Number)
            || map.Keys.Any(target => !IsTarget(target))
            || key is not null && SourceExpression.Parse(key) is null)
            return null;

        // targets compare ordinally, so only the exact lowercase names in Targets and custom.*
        // count.
        var expressions = new Dictionary<string, SourceExpression>(StringComparer.Ordinal);
        foreach (var (target, expression) in map)
        {
            // one expression that fails to parse rejects the whole map; no partial map is ever
            // returned.
            if (SourceExpression.Parse(expression) is not { } parsed)
                return null;

            expressions[target] = parsed;
        }

        return new MatterFieldMap(expressions, key is null ? null : SourceExpression.Parse(key));
    }

    /// every way the configured map is wrong; empty for a sound map.
    public static IReadOnlyList<string> Problems(
        IReadOnlyDictionary<string, string> map,
        IReadOnlyList<MatterField> fields)
    {
        var problems = new List<string>();
        // unlike Parse this keeps going, so one target can give two lines, e.g. an unknown target
        // whose expression also fails to parse.
        if (!map.ContainsKey(Number))
            problems.Add("its map needs number: what a lawyer finds a matter by.");

        foreach (var (target, expression) in map)
        {
            if (!IsTarget(target))
            {
                problems.Add($"'{target}' is not a matter field Create fills: " +
                             $"{string.Join(", ", Targets)}, or {CustomPrefix}<name> for one of the firm's own.");
            }
            else if (CustomName(target) is { } name && !fields.Any(field => field.Name == name))
            {
                problems.Add($"'{target}' is not one of the firm's matter fields" +
                             $"{(fields.Count == 0 ? ": the firm declares none" : $" ({string.Join(", ", fields.Select(field => field.Name))})")}.");
            }

            // checked for every target, unknown ones included, so each bad expression is reported.
            if (SourceExpression.Problem(expression) is { } error)
                problems.Add($"what fills {target} {error}");
        }

        return problems;
    }

    /// whether a configured key names one of the fields Create fills or a custom.* one.
    public static bool IsTarget(string target) =>
        Targets.Contains(target) || CustomName(target) is not null;

    /// the firm-field name a custom.* target names (custom.referral-number gives
    /// referral-number), or null for any other target or a name MatterResolver.IsCustomName
    /// refuses.
    public static string? CustomName(string target) =>
        target.StartsWith(CustomPrefix, StringComparison.Ordinal)
        && MatterResolver.IsCustomName(target[CustomPrefix.Length..])
            ? target[CustomPrefix.Length..]
            : null;

    /// one source row as a matter record read through the map, or null when its number
    /// reads empty. The map's key, when it reads something, else the row's own key, gives
    /// the matter's system id; custom.* fields that read empty are left out.
    public MatterRecord? ToMatter(SourceRow row, MatterRowContext context)
    {
        // number is always mapped here (Parse refuses a map without it), so an empty read means
        // the row is skipped.
        var number = Read(row, Number);
        if (number.Length == 0)
            return null;

        // a key expression that reads empty falls back to row.Key; when both are missing the
        // matter has no Key and its id comes from its number.
        var key = _key?.Evaluate(row) is { Length: > 0 } keyed ? keyed : row.Key;
        // e.g. source "s1" and key "77" give Id and Key "s1:77" with FormerIds ["m-A-12"] for
        // number "A-12".
        var system = key is null ? null : MatterIds.Keyed(context.SourceId, key);

        // NamedByWorkspace is true only when the flag is boolean true and the trimmed name equals
        // the number ignoring case; otherwise it is null, never false.
        return new MatterRecord
        {
            Id = system ?? MatterIds.Derived(number),
            Key = system,
            FormerIds = MatterIds.FormerOf(system, number),
            Number = number,
            NamedByWorkspace =
                row.Fields.GetValueOrDefault(NumberedByNameField) is true
                    && string.Equals(SourceValue.Text(row.Fields.GetValueOrDefault("name")).Trim(), number, StringComparison.OrdinalIgnoreCase)
                        ? true
                        : null,
            Description = Read(row, Description),
            ClientName = Read(row, ClientName),
            ClientNumber = Read(row, ClientNumber),
            PracticeArea = Read(row, PracticeArea),
            Reference = Read(row, Reference),
            Custom = _map
                .Where(pair => CustomName(pair.Key) is not null)
                .Select(pair => (Name: CustomName(pair.Key)!, Value: pair.Value.Evaluate(row)))
                .Where(pair => pair.Value.Length > 0)
                .ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal),
            Folder = Read(row, Folder) is { Length: > 0 } path ? context.Folder(path) : null,
            SourceId = context.Provenance,
            Connection = _map.ContainsKey(Connection)
                ? Organisation(Read(row, Connection), context.Connections) ?? context.Connection
                : context.Connection,
        };
    }

    /// what a map reads for a target; empty for one it does not map.
    public string Read(SourceRow row, string target) =>
        _map.TryGetValue(target, out var expression) ? expression.Evaluate(row) : string.Empty;

    /// a connection cell as the id of the connection it names by id or label; other cells
    /// pass through as given, and an empty cell is no connection (null).
    public static string? Organisation(string cell, IReadOnlyList<FirmConnection> connections)
    {
        // the null makes ToMatter fall back to the source's own connection.
        if (cell.Length == 0)
            return null;

        // the first connection in list order whose id or label matches wins; an unmatched cell
        // such as "north office" stays "north office".
        return connections.FirstOrDefault(connection =>
                   string.Equals(connection.Id, cell, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(connection.Label, cell, StringComparison.OrdinalIgnoreCase))?
               .Id ?? cell;
    }
}
