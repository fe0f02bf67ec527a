using System.Globalization;
using System.Text.Json;
using Lornetec.Dms.Imanage.Rest;

namespace Lornetec.Dms.Imanage.Tools;

/// <summary>
/// The profile names and workspace searches the filing and matter calls share, and the reading of a search's answer.
/// A search is the query the workspace search route takes, field by field.
/// </summary>
public static class ComplyReServices
{
    /// <summary>The profile field that names a document's author.</summary>
    public const string ProfileDescriptionId = "author";

    /// <summary>iManage's type for a Word document.</summary>
    public const string DocumentType = "WORDX";

    /// <summary>The document search field holding a document's id.</summary>
    public const string DocumentIdField = "id";

    private const int Page = 500;

    /// <summary>Workspaces matching the text anywhere and each criterion that is set, a page after <paramref name="lastNumber"/>.</summary>
    public static IReadOnlyDictionary<string, string> WorkspaceSearch(string text, string? custom1, string? custom2, string? name, int? lastNumber)
    {
        Dictionary<string, string> query = Paged(lastNumber, Page);
        if (text.Length > 0) { query["anywhere"] = text; }
        if (custom1 is not null) { query["custom1"] = custom1; }
        if (custom2 is not null) { query["custom2"] = custom2; }
        if (name is not null) { query["name"] = name; }
        return query;
    }

    /// <summary>Workspaces edited at or after <paramref name="since"/>, by any user when <paramref name="user"/> is null.</summary>
    public static IReadOnlyDictionary<string, string> EditedSinceSearch(DateTimeOffset since, string? user, int? lastNumber)
    {
        Dictionary<string, string> query = Paged(lastNumber, Page);
        query["edit_date_from"] = since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        return query;
    }

    /// <summary>At most <paramref name="limit"/> workspaces matching the term anywhere.</summary>
    public static IReadOnlyDictionary<string, string> WorkspaceFindSearch(string term, int limit)
    {
        Dictionary<string, string> query = Paged(null, limit);
        query["anywhere"] = term;
        return query;
    }

    /// <summary>The workspaces <paramref name="user"/> owns.</summary>
    public static IReadOnlyDictionary<string, string> OwnedWorkspaceSearch(string? user)
    {
        Dictionary<string, string> query = Paged(null, Page);
        query["owner"] = user ?? string.Empty;
        return query;
    }

    /// <summary>The workspaces a search answered with.</summary>
    public static IReadOnlyList<WorkspaceInfo> Workspaces(JsonDocument answer) =>
        answer.RootElement.GetProperty("data").EnumerateArray().Select(ImanageRestClient.Workspace).ToList();

    private static Dictionary<string, string> Paged(int? lastNumber, int limit) => new(StringComparer.Ordinal)
    {
        ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
        ["offset"] = (lastNumber ?? 0).ToString(CultureInfo.InvariantCulture),
    };
}
