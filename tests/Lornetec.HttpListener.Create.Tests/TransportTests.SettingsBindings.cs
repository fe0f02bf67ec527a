/*
 * Drives the settings window's bindings through a TransportHost by sending query and command JSON,
 * as the window would. Window builds a host context over a temporary folder with a pinning policy,
 * an optional firm.json, an optional filing target and a licence. Every outgoing message lands in
 * _sent, where Ask and Answer match answers to queries by id. The checks read the done and message
 * fields of answers, the state pushes, and the user's settings.json through UserSettingsFile,
 * usually after the bindings have been disposed.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions.Transport;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Stubs.LicenceServer;
using Newtonsoft.Json.Linq;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so _folder, _sent and _asked are never shared between
/// tests.
/// </summary>
public class TransportSettingsBindingsTests : IDisposable
{
    /// <summary>
    /// Dispose deletes the folder and everything written under it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("settings-bindings").FullName;
    /// <summary>
    /// Every window a test makes sends into this one list; the filing test makes two windows.
    /// </summary>
    private readonly List<JObject> _sent = new();

    /// <summary>
    /// The host writes user settings here, and the tests read them back through UserSettingsFile.
    /// </summary>
    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The default window has no licence, no firm settings and no filing target, with the given
    /// pins.
    /// </summary>
    private (TransportHost Transport, CreateSettingsBindings Bindings) Window(params (string Key, string Value)[] pinned) =>
        Window(new NoLicence(), null, null, pinned);

    /// <summary>A settings window over a host whose policy pins <paramref name="pinned"/>, whose firm.json
    /// sets <paramref name="firm"/> (when given), with no app, no update feed and the given licence.</summary>
    private (TransportHost Transport, CreateSettingsBindings Bindings) Window(ICreateLicence licence,
        IReadOnlyDictionary<string, string>? firm, (IDmsTarget Dms, IMatterSource Matters)? filing, params (string Key, string Value)[] pinned)
    {
        // The callback locks the list while adding, so concurrent sends cannot interleave their
        // writes.
        var transport = new TransportHost(message => { lock (_sent) _sent.Add(JObject.Parse(message)); });
        string firmPath = Path.Combine(_folder, "firm.json");
        // firm.json is written only when firm settings are given, but the host is always given its
        // path.
        if (firm is not null)
        {
            File.WriteAllText(firmPath, FirmSettings.ToJson(new FirmSettingsDocument { Settings = firm }));
        }
        // ToDictionary throws on a repeated key, so each pinned key may appear only once.
        var host = new CreateHostContext(TimeProvider.System, licence, new Pinning(pinned.ToDictionary(pin => pin.Key, pin => pin.Value)),
            null!, Array.Empty<string>(), "1.0.0", null!, null!, null!, SettingsPath, null, null, new Dictionary<string, string>(), firmPath);
        Directory.CreateDirectory(Path.Combine(_folder, "templates"));
        // The templates folder and its library are made fresh for each window in the same test
        // folder.
        var templates = new TemplateLibraryFolder(Path.Combine(_folder, "templates"), Path.Combine(_folder, "checked"), null);
        // With no filing tuple, both the DMS target and the matter source are null.
        return (transport, new CreateSettingsBindings(transport, host, templates, null, filing?.Dms, filing?.Matters));
    }

    /// <summary>Asks the window's query and gives back its outcome.</summary>
    private async Task<JToken> Ask(TransportHost transport, string name, string payload = "null")
    {
        // Ids start at 101 and rise with each call, so answers never collide with one another or
        // with the literal id 1 used elsewhere.
        int id = Interlocked.Increment(ref _asked) + 100;
        // The payload is inserted as raw JSON, so a string payload has to arrive already quoted,
        // as in "\"2002\"".
        await transport.ReceiveAsync($$"""{"kind":"query","id":{{id}},"name":"{{name}}","payload":{{payload}}}""");
        // Answer throws unless exactly one answer carries this id.
        return Answer(id)["result"]!;
    }

    private int _asked;

    /// <summary>
    /// Takes a snapshot of the list before searching, since sends may still be adding to it.
    /// </summary>
    private JObject Answer(int id) => _sent.ToList().Single(message => message.Value<string>("kind") == "answer" && message.Value<int>("id") == id);

    [Fact]
    public async Task QueriesAndSetCommandsReachTheSettingsFile()
    {
        (TransportHost transport, CreateSettingsBindings bindings) = Window();
        using (bindings)
        {
            // The value " Matters " is stored trimmed, as "Matters".
            await transport.ReceiveAsync("""{"kind":"query","id":1,"name":"settings.changeText","payload":{"key":"matterList.list","value":" Matters "}}""");
            await transport.ReceiveAsync("""{"kind":"command","name":"settings.setErrorReports","payload":false}""");
        }

        Assert.True(Answer(1)["result"]!.Value<bool>("done"));
        var file = new UserSettingsFile(SettingsPath);
        Assert.Equal("Matters", file.Read("matterList.list"));
        // A false payload for error reports is written as "off" and pushed back as the boolean
        // state false.
        Assert.Equal("off", file.Read("errorReports"));
        Assert.Contains(_sent, message => message.Value<string>("kind") == "state" && message.Value<string>("key") == "settings.errorReports"
            && message["value"]!.Type == JTokenType.Boolean && !message.Value<bool>("value"));
    }

    [Fact]
    public async Task ChangesToWhatThePolicyOrTheFirmPinsAreRefusedAndNotWritten()
    {
        (TransportHost transport, CreateSettingsBindings bindings) = Window(new NoLicence(),
            new Dictionary<string, string> { ["matterList.list"] = "Firm matters" }, null,
            ("directory.server", "dc01.firm.local"), ("errorReports", "on"));
        using (bindings)
        {
            JToken policy = await Ask(transport, "settings.changeText", """{"key":"directory.server","value":"dc02.firm.local"}""");
            JToken firm = await Ask(transport, "settings.changeText", """{"key":"matterList.list","value":"Mine"}""");
            // A command gets no answer, so its refusal shows only as the missing errorReports
            // entry in the file.
            await transport.ReceiveAsync("""{"kind":"command","name":"settings.setErrorReports","payload":false}""");

            Assert.False(policy.Value<bool>("done"));
            Assert.Equal("Your organisation sets this, so it cannot be changed here.", policy.Value<string>("message"));
            Assert.False(firm.Value<bool>("done"));
            Assert.Equal("Your firm sets this in its firm settings, so it cannot be changed here.", firm.Value<string>("message"));
        }

        var file = new UserSettingsFile(SettingsPath);
        Assert.Null(file.Read("directory.server"));
        Assert.Null(file.Read("matterList.list"));
        // None of the three refused changes reached the settings file.
        Assert.Null(file.Read("errorReports"));
    }

    [Fact]
    public async Task ReadyPushesEveryValueWithWhetherItMayBeChanged()
    {
        (TransportHost transport, CreateSettingsBindings bindings) = Window(new NoLicence(),
            new Dictionary<string, string> { ["matterList.list"] = "Firm matters" }, null);
        using (bindings)
        {
            // Clearing first leaves only what app.ready pushes.
            _sent.Clear();
            await transport.ReceiveAsync("""{"kind":"command","name":"app.ready"}""");
        }

        // ToDictionary would throw on a repeated key, so this also expects each state key to be
        // pushed only once.
        Dictionary<string, JToken?> state = _sent.Where(message => message.Value<string>("kind") == "state")
            .ToDictionary(message => message.Value<string>("key")!, message => message["value"]);
        Assert.Equal("Firm matters", state["settings.matterListName"]!.Value<string>());
        // The firm sets the matter list name, so it is shown but marked as not editable; nothing
        // pins error reports, so they stay editable.
        Assert.False(state["settings.matterListNameEditable"]!.Value<bool>());
        Assert.True(state["settings.errorReportsEditable"]!.Value<bool>());
        Assert.False(state["app.licence"]!.Value<bool>("licensed"));
        Assert.Contains("app.effectiveSettings", state.Keys);
    }

    [Fact]
    public async Task FoundPlacesAndTheFirmLibraryAreRefusedUntilALookupFoundThem()
    {
        (TransportHost transport, CreateSettingsBindings bindings) = Window();
        using (bindings)
        {
            // Nothing has been found yet, so index 0 is refused as no longer in the list.
            Assert.Equal("That is no longer in the list. Look again.", (await Ask(transport, "app.useFound", "0")).Value<string>("message"));
            Assert.Equal("That library is no longer in the list. Search again.", (await Ask(transport, "app.useFirmLibrary", "0")).Value<string>("message"));
            Assert.Equal("There is no library to switch back to.", (await Ask(transport, "app.switchBackLibrary")).Value<string>("message"));
            // Looking needs the app's Microsoft 365 sign-in.
            Assert.Equal(NoApp, (await Ask(transport, "app.find", "\"templateLibrary\"")).Value<string>("message"));
        }
        // None of these refusals created the settings file.
        Assert.False(File.Exists(SettingsPath));
    }

    [Fact]
    public async Task UseFoldersMakesTheFoldersAndFilesToTheDocumentsOne()
    {
        // Neither folder exists yet; useFolders is expected to create both.
        string library = Path.Combine(_folder, "mine", "Templates");
        string documents = Path.Combine(_folder, "mine", "Documents");
        (TransportHost transport, CreateSettingsBindings bindings) = Window();
        using (bindings)
        {
            JToken relative = await Ask(transport, "app.useFolders", """{"library":"Templates"}""");
            JToken both = await Ask(transport, "app.useFolders", new JObject { ["library"] = library, ["documents"] = documents }.ToString());

            Assert.False(relative.Value<bool>("done"));
            // A relative path is refused, with a message that starts with the path as given.
            Assert.StartsWith("Templates is not a whole folder path", relative.Value<string>("message"));
            Assert.True(both.Value<bool>("done"));
        }

        Assert.True(Directory.Exists(library) && Directory.Exists(documents));
        var file = new UserSettingsFile(SettingsPath);
        Assert.Equal(library, file.Read("templateLibrary"));
        Assert.Equal(documents, file.Read("documentsFolder"));
        // Using folders also sets filing to "folder" in the user's settings.
        Assert.Equal("folder", file.Read("filing"));
    }

    [Fact]
    public async Task SignInSyncUpdatesAndLogExportAreRefusedWithoutTheApp()
    {
        (TransportHost transport, CreateSettingsBindings bindings) = Window();
        using (bindings)
        {
            // Every app query gets the same JSON string payload and the same refusal, because the
            // window has no app.
            foreach (string query in new[] { "app.signIn", "app.signOut", "app.signInTo", "app.signOutOf", "app.sync", "app.checkForUpdate", "app.exportLogs" })
            {
                JToken outcome = await Ask(transport, query, "\"imanage\"");
                Assert.False(outcome.Value<bool>("done"));
                Assert.Equal(NoApp, outcome.Value<string>("message"));
            }
            // Choosing a folder needs the app too, so it is not done.
            Assert.False((await Ask(transport, "app.chooseFolder", """{"title":"Templates"}""")).Value<bool>("done"));
        }
    }

    [Fact]
    public async Task TestFilingFilesToTheMattersFolderAndRefusesAMatterNoLongerListed()
    {
        string root = Path.Combine(_folder, "filed");
        string matters = Path.Combine(_folder, "matters.json");
        File.WriteAllText(matters, """[{"id":"m1","number":"1001","description":"Lease","clientName":"Acme"}]""");
        (TransportHost transport, CreateSettingsBindings bindings) = Window(new NoLicence(), null,
            (new FolderDmsTarget(root, "Shared folder", "folder"), new FileMatterSource(matters, "the matter list")));
        using (bindings)
        {
            // Matter 2002 is not in the list, so it is refused with a prompt to sync.
            JToken gone = await Ask(transport, "app.testFiling", "\"2002\"");
            // A null matter is refused because this target files only to a matter.
            JToken none = await Ask(transport, "app.testFiling", "null");
            // " 1001 " is trimmed to 1001, which is found and filed.
            JToken filed = await Ask(transport, "app.testFiling", "\" 1001 \"");

            Assert.Equal("That matter is no longer in the matter list. Sync, then choose it again.", gone.Value<string>("message"));
            Assert.Equal("Shared folder files only to a matter. Choose one to file the test document to.", none.Value<string>("message"));
            Assert.Equal("Filed a test document to Shared folder, then removed it.", filed.Value<string>("message"));
        }
        // GetFiles would throw if the folder did not exist, so this shows that the "1001 Lease"
        // folder, named from the number and description, was made and left empty once the test
        // document was removed.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "1001 Lease")));

        (TransportHost appless, CreateSettingsBindings without) = Window();
        using (without)
        {
            Assert.Equal(NoApp, (await Ask(appless, "app.testFiling", "\"1001\"")).Value<string>("message"));
        }
    }

    [Fact]
    public async Task LicenceActivationIsRefusedByTheLicenceServerAndTheWindowShowsItUnlicensed()
    {
        await using RefusingLicenceServer server = await RefusingLicenceServer.StartAsync();
        using CreateLicenceService licence = new(new CreateLicenceDependencies
        {
            Http = new LicenseServerHttpClientProvider(server.Address.ToString()),
        });
        (TransportHost transport, CreateSettingsBindings bindings) = Window(licence, null, null);
        using (bindings)
        {
            // A key that is only a space counts as no key.
            JToken empty = await Ask(transport, "licence.activate", """{"productKey":" "}""");
            // Clearing here lets the check below see only what the refused activation and the
            // later queries pushed.
            _sent.Clear();
            JToken refused = await Ask(transport, "licence.activate", """{"productKey":"ABCD-EFGH-IJKL-MNOP"}""");
            JToken refreshed = await Ask(transport, "licence.refresh");
            JToken removed = await Ask(transport, "licence.deactivate");

            Assert.Equal("Type the product key your firm was given.", empty.Value<string>("message"));
            Assert.False(refused.Value<bool>("done"));
            Assert.False(string.IsNullOrEmpty(refused.Value<string>("message")));
            // The refusal pushes app.licence with licensed set to false.
            Assert.Contains(_sent, message => message.Value<string>("key") == "app.licence" && !message["value"]!.Value<bool>("licensed"));
            Assert.False(refreshed.Value<bool>("done"));
            Assert.Equal("This computer's activation is removed.", removed.Value<string>("message"));
        }
        // Refresh and deactivate leave the licence service unlicensed.
        Assert.False(licence.Status.Licensed);
    }

    [Fact]
    public async Task FinishingGetStartedIsNotedAndAppCommandsDoNothingWithoutTheApp()
    {
        (TransportHost transport, CreateSettingsBindings bindings) = Window();
        using (bindings)
        {
            // Without the app, these commands send nothing, not even a refusal.
            foreach (string command in new[] { "app.quit", "app.openWord", "app.restart", "app.restartToUpdate", "app.lookForFirmLibrary" })
            {
                await transport.ReceiveAsync($$"""{"kind":"command","name":"{{command}}"}""");
            }
            Assert.Empty(_sent);
            await transport.ReceiveAsync("""{"kind":"command","name":"app.finishGetStarted"}""");
        }

        // Finishing get started writes a marker file next to the settings file and pushes the one
        // state message checked below.
        Assert.True(File.Exists(Path.Combine(_folder, "get-started.done")));
        JObject pushed = Assert.Single(_sent);
        Assert.Equal("app.getStartedDone", pushed.Value<string>("key"));
        Assert.True(pushed.Value<bool>("value"));
    }

    /// <summary>
    /// The refusal text every app-dependent query returns when the window has no app.
    /// </summary>
    private const string NoApp = "This runs without the Lornetec Create app.";

    /// <summary>A firm policy that pins the given settings and nothing else.</summary>
    private sealed class Pinning(IReadOnlyDictionary<string, string> pinned) : ICreatePolicy
    {
        /// <summary>
        /// Gives the pinned value for a listed key and null for any other key.
        /// </summary>
        public string? Pinned(string setting) => pinned.TryGetValue(setting, out string? value) ? value : null;

        /// <summary>
        /// Owner tools are allowed, so only the pins affect the settings window.
        /// </summary>
        public bool OwnerToolsAllowed => true;

        public bool AutomaticUpdates => true;

        public bool? StartWithWindows => null;
    }

    /// <summary>A licence that is never held.</summary>
    private sealed class NoLicence : ICreateLicence
    {
        public bool Initializing => false;

        /// <summary>
        /// The status is made once and is always unlicensed; every method below returns it
        /// unchanged.
        /// </summary>
        public CreateLicenceStatus Status { get; } = new(Licensed: false);

        /// <summary>
        /// Subscriptions are ignored, so this licence never raises Changed.
        /// </summary>
        public event Action? Changed { add { } remove { } }

        public void Start()
        {
        }

        /// <summary>
        /// Every activation is refused with the code "refused" and a fixed message, whatever the
        /// key.
        /// </summary>
        public Task<CreateActivationResult> ActivateAsync(string productKey) =>
            Task.FromResult(new CreateActivationResult(Status, "refused", "No licence here."));

        public Task<CreateLicenceStatus> RefreshAsync() => Task.FromResult(Status);

        public CreateLicenceStatus Deactivate() => Status;

        public void Dispose()
        {
        }
    }
}
