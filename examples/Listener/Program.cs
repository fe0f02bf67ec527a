// Starts WellaNor's local service, CreateListener, as the desktop program's startup does
// (WellaNor.App/src/Program.cs, OnWpfStartup), leaving out what needs WPF, Word or a
// Microsoft 365 sign-in: no tray, no windows, no connections, no update bucket.
//   dotnet run --project examples/Listener -- [--port 5046] [--data <folder>]
// The licence is the program's own (CreateLicenceService). It asks the licence server at
// LORNETEC_LICENSE_SERVER; unset, this starts the refusing stand-in (stubs/LicenceServer) on a
// free loopback port and points the setting at it, so /create/v1 routes answer 403 notLicensed.
using Lornetec.Examples.Listener;
using Lornetec.HttpListener.Create;
using Lornetec.HttpListener.Create.Licensing;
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

using var licence = new CreateLicenceService();
using var setup = ListenerSetup.Build(dataRoot, licence);
using var listener = setup.Listener(port);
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
