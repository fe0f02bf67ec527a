// Runs the licence server stand-in: dotnet run -- [port] (default 5047).
using Lornetec.Stubs.LicenceServer;

await using RefusingLicenceServer server = await RefusingLicenceServer.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 5047);
Console.WriteLine($"Licence server stand-in refusing everything at {server.Address}");
await Task.Delay(Timeout.Infinite);
