/*
 * Builds a single connection from one configured entry by wrapping it in a one-entry settings
 * document and reusing the per-system builders. Any system other than "imanage" or "folder", or a
 * builder that returns nothing, yields null.
 */
using Lornetec.HttpListener.Create.Configuration;

namespace WellaNor.App;

internal static class SystemConnectionMaker
{
    public static ISystemConnection? Make(FirmConnection connection, string imanageTokens)
    {
        var scratch = new FirmSettingsDocument { Connections = [connection] };
        return connection.System switch
        {
            "imanage" => ImanageConnection.All(scratch, imanageTokens) is { Count: >= 1 } imanage
                ? imanage[0]
                : null,
            "folder" => FolderConnection.All(scratch) is { Count: >= 1 } folders
                ? folders[0]
                : null,
            _ => null,
        };
    }
}
