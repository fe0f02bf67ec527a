using System.Globalization;
using Lornetec.Dms.Imanage;

namespace Lornetec.Dms.Windows.Imanage;

/// <summary>
/// iManage Work's own web dialogs (the folder picker and the document profile dialog, under
/// <c>{server}/work/dialogs</c>) in an embedded browser window. The access token goes in the address's fragment,
/// which the dialog page reads and never sends on; the dialog gives its choice by sending the browser to the
/// redirect address with the choice in the query. Closing the window answers null (neither success nor failure).
/// </summary>
public sealed class CefImanageDialogTools(ImanageDialogStrings strings)
{
    private const string Chosen = "http://127.0.0.1/wellanor/imanage-dialog-done";

    /// <summary>The folder the user picks, as (name, id).</summary>
    public ImanageResponse<(string, string)>? PickFolder(string server, string? start, string token)
    {
        string? query = Show(server, "pick-folder", strings.ChooseFolder, start, token);
        if (query is null) { return null; }
        if (Failure<(string, string)>(query, "dialogs.pick-folder") is { } failure) { return failure; }
        return new ImanageSuccess<(string, string)>((FirmLoginSheet.QueryValue(query, "name") ?? string.Empty, FirmLoginSheet.QueryValue(query, "id") ?? string.Empty));
    }

    /// <summary>The document the user picks or profiles in the profile dialog.</summary>
    public ImanageResponse<ImanageFileDescriptor>? EditProfile(string server, string? start, string token, string caption)
    {
        string? query = Show(server, "profile", caption.Length > 0 ? caption : strings.ChooseDocument, start, token);
        if (query is null) { return null; }
        if (Failure<ImanageFileDescriptor>(query, "dialogs.profile") is { } failure) { return failure; }

        // The id is "LIB!number" or "LIB!number.version".
        string id = FirmLoginSheet.QueryValue(query, "id") ?? string.Empty;
        int bang = id.IndexOf('!', StringComparison.Ordinal);
        string[] parts = id[(bang + 1)..].Split('.');
        if (bang <= 0 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long number))
        {
            return new ImanageFailure<ImanageFileDescriptor>("dialogs.profile", null, null, "The dialog named no document: " + id);
        }

        long? version = parts.Length > 1 && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long v) ? v : null;
        return new ImanageSuccess<ImanageFileDescriptor>(new ImanageFileDescriptor(FirmLoginSheet.QueryValue(query, "name") ?? id, id[..bang], number, version, FirmLoginSheet.QueryValue(query, "extension")));
    }

    private static string? Show(string server, string dialog, string title, string? start, string token)
    {
        Uri page = new($"{server.TrimEnd('/')}/work/dialogs/{dialog}?redirect_uri={Uri.EscapeDataString(Chosen)}&start={Uri.EscapeDataString(start ?? string.Empty)}#access_token={Uri.EscapeDataString(token)}");
        // Callers run this off the UI thread already; the window has its own.
        return FirmLoginSheet.BrowseAsync(title, page, Chosen, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static ImanageFailure<T>? Failure<T>(string query, string operation) =>
        FirmLoginSheet.QueryValue(query, "error") is { } error
            ? new ImanageFailure<T>(operation, int.TryParse(FirmLoginSheet.QueryValue(query, "status"), out int status) ? status : null, error, FirmLoginSheet.QueryValue(query, "error_description") ?? error)
            : null;
}
