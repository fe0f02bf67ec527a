using System.IO;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace WellaNor.App;

/// <summary>
///     Filing to a folder on this computer (Documents\WellaNor), for a firm with no document system
///     and no network folder: offered only while the firm settings name no folder connection.
/// </summary>
internal sealed class LocalFolderFiling(ICreateSettings settings)
{
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WellaNor");

    public IReadOnlyList<IDmsTarget> Targets() =>
        settings.Firm?.Connections.Any(connection => connection.System == "folder") == true
            ? []
            : [new FolderDmsTarget(Folder, "Folders on this computer", "folder", null)];
}
