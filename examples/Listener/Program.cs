// Starts WellaNor's local service, CreateListener, as the desktop program's startup does
// (002_WellaNorApp/src/Program.cs, OnWpfStartup), leaving out what needs WPF, Word or a
// Microsoft 365 sign-in: no tray, no windows, no connections, no update bucket.
//   dotnet run --project examples/Listener -- [--port 5046] [--data <folder>]
// The licence is the program's own (CreateLicenceService). It asks the licence server at
// LORNETEC_LICENSE_SERVER; unset, this starts the refusing stand-in (stubs/LicenceServer) on a
// free loopback port and points the setting at it, so /create/v1 routes answer 403 notLicensed.
using Lornetec.HttpListener.Create;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Launch;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Stubs.LicenceServer;

int port = CreateListener.DefaultPort;
// As Program.DataRoot would be on this machine.
string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornetec", "Create");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": dataRoot = Path.GetFullPath(args[i + 1]); break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}; use --port <port> --data <folder>."); return 2;
    }
}

RefusingLicenceServer? standIn = null;
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(LicenseServerHttpClientProvider.AddressSetting)))
{
    standIn = await RefusingLicenceServer.StartAsync();
    Environment.SetEnvironmentVariable(LicenseServerHttpClientProvider.AddressSetting, standIn.Address.ToString());
}

Directory.CreateDirectory(dataRoot);
ICreatePolicy policy = new NoCreatePolicy();
ICreateSettings settings = new CreateSettingsFile(policy, Path.Combine(dataRoot, "settings.json"),
    new Dictionary<string, string>(), Path.Combine(dataRoot, "firm.json"));

var folders = new CreateDataFolder(dataRoot);
folders.MoveIntoLibraries();

var plugins = new PluginRegistry();
plugins.Load(BuiltInPlugin.Core());
plugins.Load(BuiltInPlugin.Demo(Path.Combine(dataRoot, "dms")));
var registries = CreateExtensions.From(plugins);

var libraries = new TemplateLibraries(settings, folders,
    plugins.All<ITemplateLibraryBackendFactory>("library-backend"), Path.Combine(dataRoot, "authors.json"),
    Path.Combine(dataRoot, "drafts"));
var catalogue = libraries.Catalogue;
var firmLog = new FirmLog(dataRoot, () => settings, () => null);

using var licence = new CreateLicenceService();
var sources = CreateSources.FromFolder(dataRoot, "0.0.0") with
{
    Publisher = libraries.Primary,
    Libraries = libraries,
    Policy = policy,
    Licence = licence,
    FirmLog = firmLog,
};

using var listener = new CreateListener(port, catalogue, sources, registries);
var start = listener.Run();
if (!start.Success)
{
    Console.Error.WriteLine(start.ErrorMessage);
    return 1;
}

Console.WriteLine($"Create listener on http://localhost:{port}/ (data {dataRoot})");
Console.WriteLine($"Token file: {listener.TokenPath}");
Console.WriteLine($"Licence server: {Environment.GetEnvironmentVariable(LicenseServerHttpClientProvider.AddressSetting)}" +
                  (standIn is null ? "" : " (the refusing stand-in)"));
Console.WriteLine("Ctrl+C stops it.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
if (standIn is not null)
    await standIn.DisposeAsync();
return 0;
