using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions.Transport;
using Newtonsoft.Json.Linq;

namespace Lornetec.HttpListener.Create.Tests;

public class TransportSettingsBindingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("settings-bindings").FullName;
    private readonly List<JObject> _sent = new();

    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private (TransportHost Transport, CreateSettingsBindings Bindings) Window(params (string Key, string Value)[] pinned)
    {
        var transport = new TransportHost(message => _sent.Add(JObject.Parse(message)));
        var host = new CreateHostContext(TimeProvider.System, new NoLicence(), new Pinning(pinned.ToDictionary(pin => pin.Key, pin => pin.Value)),
            null!, Array.Empty<string>(), "1.0.0", null!, null!, null!, SettingsPath, null, null, new Dictionary<string, string>(), null);
        Directory.CreateDirectory(Path.Combine(_folder, "templates"));
        var templates = new TemplateLibraryFolder(Path.Combine(_folder, "templates"), Path.Combine(_folder, "checked"), null);
        return (transport, new CreateSettingsBindings(transport, host, templates));
    }

    private JObject Answer(int id) => _sent.Single(message => message.Value<string>("kind") == "answer" && message.Value<int>("id") == id);

    [Fact]
    public async Task QueriesAndSetCommandsReachTheSettingsFile()
    {
        (TransportHost transport, CreateSettingsBindings bindings) = Window();
        using (bindings)
        {
            await transport.ReceiveAsync("""{"kind":"query","id":1,"name":"settings.changeText","payload":{"key":"matterList.list","value":" Matters "}}""");
            await transport.ReceiveAsync("""{"kind":"command","name":"settings.setErrorReports","payload":false}""");
        }

        Assert.True(Answer(1)["result"]!.Value<bool>("done"));
        var file = new UserSettingsFile(SettingsPath);
        Assert.Equal("Matters", file.Read("matterList.list"));
        Assert.Equal("off", file.Read("errorReports"));
        Assert.Contains(_sent, message => message.Value<string>("kind") == "state" && message.Value<string>("key") == "settings.errorReports"
            && message["value"]!.Type == JTokenType.Boolean && !message.Value<bool>("value"));
    }

    [Fact]
    public async Task ChangesToWhatThePolicyPinsAreRefusedAndNotWritten()
    {
        (TransportHost transport, CreateSettingsBindings bindings) = Window(("directory.server", "dc01.firm.local"), ("errorReports", "on"));
        using (bindings)
        {
            await transport.ReceiveAsync("""{"kind":"query","id":2,"name":"settings.changeText","payload":{"key":"directory.server","value":"dc02.firm.local"}}""");
            await transport.ReceiveAsync("""{"kind":"command","name":"settings.setErrorReports","payload":false}""");
        }

        JToken result = Answer(2)["result"]!;
        Assert.False(result.Value<bool>("done"));
        Assert.Equal("Your organisation sets this, so it cannot be changed here.", result.Value<string>("message"));
        var file = new UserSettingsFile(SettingsPath);
        Assert.Null(file.Read("directory.server"));
        Assert.Null(file.Read("errorReports"));
    }

    /// <summary>A firm policy that pins the given settings and nothing else.</summary>
    private sealed class Pinning(IReadOnlyDictionary<string, string> pinned) : ICreatePolicy
    {
        public string? Pinned(string setting) => pinned.TryGetValue(setting, out string? value) ? value : null;

        public bool OwnerToolsAllowed => true;

        public bool AutomaticUpdates => true;

        public bool? StartWithWindows => null;
    }

    /// <summary>A licence that is never held.</summary>
    private sealed class NoLicence : ICreateLicence
    {
        public bool Initializing => false;

        public CreateLicenceStatus Status { get; } = new(Licensed: false);

        public event Action? Changed { add { } remove { } }

        public void Start()
        {
        }

        public Task<CreateActivationResult> ActivateAsync(string productKey) =>
            Task.FromResult(new CreateActivationResult(Status, "refused", "No licence here."));

        public Task<CreateLicenceStatus> RefreshAsync() => Task.FromResult(Status);

        public CreateLicenceStatus Deactivate() => Status;

        public void Dispose()
        {
        }
    }
}
