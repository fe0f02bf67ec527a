using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace WellaNor.App;

internal static partial class Program
{
    /// <summary>The filing targets: the registered ones and those of the available connections, chosen by the filing target setting.</summary>
    static Func<IDmsTarget, IDmsTarget> DmsTargets(PluginRegistry plugins, Func<IReadOnlyList<IDmsTarget>> available)
        => target => new DmsTargetRegistry(
            () => CreateSettingKeys.FilingTarget(Program.Settings),
            plugins.All<IDmsTarget>("dms-target"),
            available);

    /// <param name="connection">A system connection to file to; a kind with no filing target is an error.</param>
    static IDmsTarget MakeDmsTarget(ISystemConnection connection)
    {
        // Only iManage and folder connections have a target, and any other kind throws. Every
        // connection in live.All comes through here when the filing targets are listed. The
        // iManage firm profile is looked up at each call, so edits to firm settings are seen.
        return connection switch {
            ImanageConnection imanage => new ImanageDmsTarget(imanage, imanage.Library, imanage.Id, DmsTargetIds.WithSystem(imanage.Label, "imanage"),
                imanage.Folder, () =>
                    Program.Settings.Firm?.Connections.FirstOrDefault(firm => firm.Id == imanage.Id) is { } firmConnection
                        ? FirmProfiles.Of(firmConnection)
                        : null),
            FolderConnection disk => new FolderDmsTarget(disk.Path, DmsTargetIds.WithSystem(disk.Label, "folder"), "folder", disk.Id),
            _ => throw new ArgumentException($"No filing target for a {connection.System} connection.", nameof(connection)),
        };
    }
}
