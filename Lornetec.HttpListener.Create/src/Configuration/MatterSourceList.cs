using System.Text.Json;
using System.Text.Json.Serialization;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The firm's matter sources, including those its settings still say in their older forms: the
/// matter list named by the <c>matterList.site</c> and <c>matterList.list</c> settings, and the
/// workspaces of each iManage connection.
/// </summary>
public static class MatterSourceList
{
    private const string SharePointListId = MatterSourceSystems.SharePointList;

    /// <summary>
    /// The firm's matter sources as this installation's settings give them: those the firm lists,
    /// else the ones the matter list settings (wherever they are set) and the firm's connections imply.
    /// </summary>
    public static IReadOnlyList<FirmMatterSource> Of(ICreateSettings settings) =>
        settings.Firm is { MatterSources.Count: > 0 } firm
            ? firm.MatterSources
            : Migrated(settings.Get("matterList.site"), settings.Get("matterList.list"), settings.Firm?.Connections ?? []);

    /// <summary>
    /// The document with its matter sources written out: one that lists none gets the sources its
    /// older settings imply.
    /// </summary>
    public static FirmSettingsDocument Explicit(FirmSettingsDocument document) =>
        document.MatterSources.Count > 0
            ? document
            : document with
            {
                MatterSources = Migrated(Setting(document, "matterList.site"), Setting(document, "matterList.list"),
                    document.Connections)
            };

    /// <summary>
    /// The sources the older settings stood for: the matter list when both its site and its name
    /// are given, then one source of workspaces for each iManage connection.
    /// </summary>
    public static IReadOnlyList<FirmMatterSource> Migrated(string? site, string? list, IReadOnlyList<FirmConnection> connections)
    {
        var sources = new List<FirmMatterSource>();
        if (!string.IsNullOrWhiteSpace(site) && !string.IsNullOrWhiteSpace(list))
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [MatterFieldMap.Number] = "Title", [MatterFieldMap.Description] = "Description",
                [MatterFieldMap.ClientName] = "ClientName", [MatterFieldMap.ClientNumber] = "ClientNumber",
                [MatterFieldMap.PracticeArea] = "PracticeArea", [MatterFieldMap.Reference] = "Reference",
                [MatterFieldMap.Folder] = "FolderUrl",
            };
            // The list names each matter's organisation only where the firm has connections to name.
            if (connections.Count > 0)
                map[MatterFieldMap.Connection] = "Organisation";

            sources.Add(new FirmMatterSource
            {
                Id = SharePointListId, System = MatterSourceSystems.SharePointList, Site = site.Trim(),
                List = list.Trim(), Map = map,
            });
        }

        foreach (var connection in connections.Where(each => each.System == FirmSystems.Imanage))
        {
            sources.Add(new FirmMatterSource
            {
                Id = ImanageId(connection.Id), System = MatterSourceSystems.ImanageWorkspaces,
                Connection = connection.Id, Map = ImanageMap(),
            });
        }

        return sources;
    }

    /// <summary>The id of the source of an iManage connection's workspaces.</summary>
    public static string ImanageId(string connection) => "imanage-" + connection;

    /// <summary>
    /// A source as it is read now: a map left empty reads its system's usual columns, and the
    /// match key "number" means whatever fills the matter number.
    /// </summary>
    public static FirmMatterSource Upgraded(FirmMatterSource source)
    {
        var map = source.Map.Count > 0 ? source.Map : DefaultMap(source.System) ?? source.Map;
        var key = source.Key?.Trim() == MatterFieldMap.Number ? map.GetValueOrDefault(MatterFieldMap.Number) : source.Key;
        return map == source.Map && key == source.Key ? source : source with { Map = map, Key = key };
    }

    /// <summary>The sources as JSON, in the form the firm settings file writes them.</summary>
    public static string ToJson(IEnumerable<FirmMatterSource> sources) => JsonSerializer.Serialize(sources, Options);

    /// <summary>What is wrong with a firm's matter sources, in words a lawyer reads.</summary>
    public static IEnumerable<string> Problems(IReadOnlyList<FirmMatterSource> sources, IReadOnlyList<FirmConnection> connections,
        IReadOnlyList<MatterField> fields)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in sources)
        {
            if (!FirmMatterSource.IsValidId(source.Id))
                yield return $"'{source.Id}' is not a matter source id: lower-case letters, digits and hyphens, at most 60.";
            else if (!seen.Add(source.Id))
                yield return $"Two matter sources are called '{source.Id}'.";

            if (!MatterSourceSystems.All.Contains(source.System))
            {
                yield return $"The matter source {source.Id}: '{source.System}' is not a system Create reads matters from: {string.Join(", ", MatterSourceSystems.All)}.";
                continue;
            }

            // A source's connection must be one of the firm's, of the system it reads through.
            var through = source.System == MatterSourceSystems.ImanageWorkspaces ? FirmSystems.Imanage : FirmSystems.Microsoft365;
            if (source.Connection is { } named && !connections.Any(each => each.Id == named && each.System == through))
                yield return $"The matter source {source.Id}: '{named}' is not one of the firm's {FirmSystems.Name(through)} connections.";
            else if (source.Connection is null && through == FirmSystems.Imanage)
                yield return $"The matter source {source.Id} needs the iManage connection its workspaces come from.";

            if (source.System == MatterSourceSystems.SharePointList
                && (!Uri.TryCreate(source.Site, UriKind.Absolute, out var site) || site.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(source.List)))
                yield return $"The matter source {source.Id} needs its site's https:// address and its list's name.";

            var upgraded = Upgraded(source);
            foreach (var problem in MatterFieldMap.Problems(upgraded.Map, fields))
                yield return $"The matter source {source.Id}: {problem}";

            if (upgraded.Key is { } key && SourceExpression.Problem(key) is { } keyProblem)
                yield return $"The matter source {source.Id}: its match key {keyProblem}";
        }
    }

    /// <summary>
    /// iManage workspace sources whose matters would not file into their own workspace: what fills
    /// the folder documents file to has to be the workspace's id.
    /// </summary>
    public static IEnumerable<string> ImanageFolderProblems(IReadOnlyList<FirmMatterSource> sources, IReadOnlyList<FirmConnection> connections)
    {
        foreach (var source in sources.Where(each => each.System == MatterSourceSystems.ImanageWorkspaces).Select(Upgraded))
        {
            var folder = source.Map.GetValueOrDefault(MatterFieldMap.Folder)?.Trim();
            if (folder is "id" or "{id}")
                continue;

            var label = connections.FirstOrDefault(each => each.Id == source.Connection)?.Label ?? source.Connection ?? "iManage";
            yield return $"The matter source {source.Id}: the folder documents file to is the workspace's id (id), so that {label} files each document into its matter's workspace.";
        }
    }

    /// <summary>The usual columns of a system's rows, or null for a system with none.</summary>
    private static IReadOnlyDictionary<string, string>? DefaultMap(string system) => system switch
    {
        MatterSourceSystems.SharePointList => Migrated("https://list", "list", [])[0].Map,
        MatterSourceSystems.ImanageWorkspaces => ImanageMap(),
        _ => null,
    };

    /// <summary>
    /// A workspace's matter number, its matter and client headings' descriptions, its client heading,
    /// and the workspace itself as the folder.
    /// </summary>
    private static Dictionary<string, string> ImanageMap() => new(StringComparer.Ordinal)
    {
        // "matter" is the number the workspace row carries: its client and matter headings joined.
        [MatterFieldMap.Number] = "matter",
        [MatterFieldMap.Description] = "custom2_description|name",
        [MatterFieldMap.ClientName] = "custom1_description", [MatterFieldMap.ClientNumber] = "custom1",
        [MatterFieldMap.Folder] = "id",
    };

    private static string? Setting(FirmSettingsDocument document, string key) =>
        document.Settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>The firm settings file's own form: camelCase names, nulls left out.</summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
