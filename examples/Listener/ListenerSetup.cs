using Lornetec.HttpListener.Create;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Launch;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.Examples.Listener;

/// <summary>
/// What the desktop program's startup (WellaNor.App/src/Program.cs, OnWpfStartup) builds for
/// the listener over a data folder, less what needs WPF, Word or a Microsoft 365 sign-in: no
/// tray, no app actions, no connections, no update bucket, no telemetry sender.
/// </summary>
public sealed record ListenerSetup(TemplateLibraries Libraries, CreateSources Sources, CreateExtensions Registries) : IDisposable
{
    public static ListenerSetup Build(string dataRoot, ICreateLicence licence)
    {
        Directory.CreateDirectory(dataRoot);
        ICreatePolicy policy = new NoCreatePolicy();
        ICreateSettings settings = new CreateSettingsFile(policy, Path.Combine(dataRoot, "settings.json"),
            new Dictionary<string, string>(), Path.Combine(dataRoot, "firm.json"));

        var folders = new CreateDataFolder(dataRoot);
        folders.MoveIntoLibraries();

        var plugins = new PluginRegistry();
        plugins.Load(BuiltInPlugin.Core());
        // As Program.Main: this plugin registers nothing; it names folder filing among the integrations.
        plugins.Load(new BuiltInPlugin(BuiltInPlugin.Describe("lornetec.folder", "Network folder", "dms-target") with
            {
                Integrations =
                [
                    BuiltInPlugin.Integration("filing", "folder", "Network folder",
                        "Files to a folder per matter on the firm's network, for a firm without a document system. " +
                        "Your firm adds the folder in firm settings."),
                ],
            },
            _ => { }));
        plugins.Load(BuiltInPlugin.Demo(Path.Combine(dataRoot, "dms")));
        var registries = CreateExtensions.From(plugins);

        var libraries = new TemplateLibraries(settings, folders,
            plugins.All<ITemplateLibraryBackendFactory>("library-backend"), Path.Combine(dataRoot, "authors.json"),
            Path.Combine(dataRoot, "drafts"));
        plugins.Load(new BuiltInPlugin(BuiltInPlugin.Describe("lornetec.library", "Template library", "connector"),
            registrar => registrar.Add<ICreateConnector>("connector", libraries.PrimaryConnector)));
        var firmLog = new FirmLog(dataRoot, () => settings, () => null);

        var sources = CreateSources.FromFolder(dataRoot, "0.0.0") with
        {
            Publisher = libraries.Primary,
            Libraries = libraries,
            Policy = policy,
            Licence = licence,
            FirmLog = firmLog,
        };
        return new ListenerSetup(libraries, sources, registries);
    }

    /// <summary>The listener on <paramref name="port"/>, as Program.Main makes it.</summary>
    public CreateListener Listener(int port) => new(port, Libraries.Catalogue, Sources, Registries);

    public void Dispose()
    {
        (Sources.FirmLog as IDisposable)?.Dispose();
        Libraries.Dispose();
    }
}
