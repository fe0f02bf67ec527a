using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;
using Lornetec.WebFrame.Abstractions.Settings;
using Lornetec.WebFrame.Abstractions.Transport;
using log4net;
using Newtonsoft.Json.Linq;

namespace Lornetec.HttpListener.Create.Transport
{
    /// <summary>
    /// What the settings window says and does: the values behind its fields, and the actions behind
    /// its buttons — finding and switching template libraries, saving a setting, creating folders,
    /// signing in, syncing, testing filing, checking for an update and activating the licence.
    /// Values the administrator or the firm settings pin can't be changed here — each says so in
    /// <see cref="Editable"/>.
    /// </summary>
    public sealed class CreateSettingsBindings : IDisposable
    {
        /// <summary>The answer where there is no app to act.</summary>
        private const string NoApp = "This runs without the Lornetec Create app.";

        private readonly TransportHost _transport;
        private readonly CreateHostContext _host;

        /// <summary>The template libraries on offer here.</summary>
        private readonly TemplateCatalogue _templates;

        /// <summary>The settings file the window writes its own values into.</summary>
        private readonly UserSettingsFile _file;
        private readonly SettingsBinder _binder;

        /// <summary>The plugins' integrations; null where there are none.</summary>
        private readonly PluginRegistry? _plugins;

        /// <summary>Where documents are filed; null where nothing files.</summary>
        private readonly IDmsTarget? _dms;

        /// <summary>The matter list a test filing picks its matter from; null where there is none.</summary>
        private readonly IMatterSource? _matters;

        /// <summary>1 while a lookup for the firm's library is running; the window shows it busy meanwhile.</summary>
        private int _looking;

        /// <summary>The library that was set before the firm's was used instead; null once switched
        /// back, or where there was none.</summary>
        private string? _switchedFrom;

        /// <summary>Cancelled when the bindings are disposed.</summary>
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();

        /// <summary>What the last lookup the page asked for found.</summary>
        private IReadOnlyList<FoundPlace> _found = Array.Empty<FoundPlace>();

        /// <summary>What the last lookup found of the firm's template libraries.</summary>
        private IReadOnlyList<FoundPlace> _libraries = Array.Empty<FoundPlace>();
        /// <summary>
        /// MinValue keeps the first unasked lookup, at startup, from waiting: now minus MinValue is
        /// far more than ten minutes.
        /// </summary>
        private DateTimeOffset _last = DateTimeOffset.MinValue;

        public CreateSettingsBindings(TransportHost transport, CreateHostContext host,
            ITemplateLibrary templates, PluginRegistry? plugins = null,
            IDmsTarget? dms = null, IMatterSource? matters = null)
        {
            _plugins = plugins;
            _dms = dms;
            _matters = matters;
            _transport = transport;
            _host = host;
            _templates = TemplateCatalogue.Of(templates);
            _file = new UserSettingsFile(host.SettingsPath);
            _binder = new SettingsBinder(transport);
            _binder.RegisterSettings(Bindings());
            // Not awaited. AfterChangeAsync logs its own failures, so they don't escape the event.
            _binder.OnSettingChanged += (_, changed) => _ = AfterChangeAsync(changed.StateKey);
            transport.OnCommand("app.openFolder", payload =>
            {
                // A null payload does nothing. The folder goes to the app as its enum name in
                // lower case.
                ECreateFolder? folder = payload?.ToObject<ECreateFolder>();
                if (folder.HasValue)
                {
                    _host.App?.OpenFolder(folder.Value.ToString().ToLowerInvariant());
                }
            });
            transport.OnCommand("app.restartToUpdate", _ =>
            {
                // Ignored unless the update is Ready.
                if (_host.Updates?.Status.Stage == UpdateStage.Ready)
                {
                    _host.App?.RestartToUpdate();
                }
            });
            transport.OnCommand("app.restart", _ =>
            {
                // Ignored unless the connections changed.
                if (_host.App is { ConnectionsChanged: true } app)
                {
                    app.Restart();
                }
            });
            transport.OnCommand("app.quit", _ => _host.App?.Quit());
            transport.OnCommand("app.openWord", _ => _host.App?.OpenWord());
            Answer("settings.changeText", ChangeTextAsync);
            Answer("app.find", FindAsync);
            Answer("app.useFound", UseFoundAsync);
            Answer("app.useFirmLibrary", UseFirmLibraryAsync);
            Answer("app.switchBackLibrary", SwitchBackAsync);
            transport.OnCommand("app.lookForFirmLibrary", _ => LookForFirmLibraryAsync(asked: true));
            Answer("app.useFolders", UseFoldersAsync);
            Answer("app.chooseFolder", async (payload, _) =>
            {
                // A null payload gives a default choice. A dialog that returns nothing answers not
                // done.
                CreateFolderChoice choice = payload?.ToObject<CreateFolderChoice>() ?? new CreateFolderChoice();
                return _host.App is { } app
                    && await app.ChooseFolderAsync(choice.Title, choice.Start).ConfigureAwait(false) is { } chosen
                    ? Done(chosen)
                    : new CreateOutcome { Done = false };
            });
            transport.OnCommand("app.finishGetStarted", _ => _host.GetStarted.Note());
            Answer("app.signIn", (_, cancellationToken) => WithApp(app =>
                app.SignInAsync(cancellationToken), signIn: true));
            Answer("app.sync", (_, cancellationToken) => WithApp(app =>
                app.SyncAsync(cancellationToken), signIn: false));
            Answer("app.testFiling", TestFilingAsync);
            Answer("app.signInTo", async (payload, cancellationToken) =>
            {
                if (_host.App is not { } app)
                {
                    return Refused(NoApp);
                }
                // Null means the firm has no connection by that id. A status with no SignedInAs
                // means the sign-in didn't finish. Every setting is pushed again either way.
                ConnectionStatus? status = await app.SignInToAsync(ConnectionOf(payload), cancellationToken).ConfigureAwait(false);
                _binder.PushAllSettings();
                return status is { } connection
                    ? connection.SignedInAs is { } who
                        ? Done($"Signed in to {connection.Label} as {who}.")
                        : Refused(connection.Problem ?? $"Sign-in to {connection.Label} did not finish.")
                    : Refused("Your firm has no such connection.");
            });
            Answer("app.signOutOf", async (payload, cancellationToken) =>
            {
                if (_host.App is not { } app)
                {
                    return Refused(NoApp);
                }
                await app.SignOutOfAsync(ConnectionOf(payload), cancellationToken).ConfigureAwait(false);
                _binder.PushAllSettings();
                return Done("Signed out.");
            });
            Answer("app.signOut", async (_, cancellationToken) =>
            {
                if (_host.App is not { } app)
                {
                    return Refused(NoApp);
                }
                await app.SignOutAsync(cancellationToken).ConfigureAwait(false);
                _binder.PushAllSettings();
                return Done("Signed out. Sign in again to sync.");
            });
            Answer("app.exportLogs", async (payload, cancellationToken) =>
                _host.App is { } app
                    ? Done("Saved " + await app.ExportLogsAsync(payload?.Type == JTokenType.Boolean && payload.Value<bool>(), cancellationToken).ConfigureAwait(false))
                    : Refused(NoApp));
            Answer("app.checkForUpdate", CheckForUpdateAsync);
            Answer("licence.activate", ActivateAsync);
            Answer("licence.deactivate", (_, _) =>
            {
                // The words depend on whether the administrator's product key will activate this
                // computer again at the next start.
                CreateLicenceStatus current = _host.Licence.Deactivate();
                _binder.PushSetting("app.licence");
                return Task.FromResult<ICreateOutcome>(Done(current.KeyFromPolicy
                    ? "This computer's activation is removed. Your organisation's product key activates it again when Lornetec Create next starts."
                    : "This computer's activation is removed."));
            });
            Answer("licence.refresh", RefreshLicenceAsync);
            // Each subscription here is undone in Dispose. The handlers are methods rather than
            // lambdas so they can be removed.
            if (_host.Updates is { } updates)
            {
                updates.Changed += PushUpdate;
            }
            _host.Licence.Changed += PushLicence;
            if (_host.App is { } respondent)
            {
                respondent.Synced += PushSynced;
            }
            _host.Telemetry.Sent += PushSent;
            _host.Pane.FirstSeen += PushPaneSeen;
            _host.GetStarted.FirstSeen += PushGetStarted;
            // Not awaited; the lookup catches its own failures. It comes last so the binder and
            // every field the lookup reads are already set.
            LookForFirmLibraryAsync(asked: false);
        }

        /// <summary>
        /// Removes the same method groups the constructor added. A delegate for the same method on
        /// the same instance compares equal, so -= finds it.
        /// </summary>
        public void Dispose()
        {
            if (_host.Updates is { } subscribed)
            {
                subscribed.Changed -= PushUpdate;
            }
            _host.Licence.Changed -= PushLicence;
            if (_host.App is { } respondent)
            {
                respondent.Synced -= PushSynced;
            }
            _host.Telemetry.Sent -= PushSent;
            _host.Pane.FirstSeen -= PushPaneSeen;
            _host.GetStarted.FirstSeen -= PushGetStarted;
            // Cancelled before the binder is disposed. The handlers that check _closing then stop
            // pushing, and running lookups and after-change calls are told to stop.
            _closing.Cancel();
            _closing.Dispose();
            _binder.Dispose();
        }

        /// <summary>
        /// The status passed in isn't used; the setting's getter reads the status again.
        /// </summary>
        private void PushUpdate(UpdateStatus status) => _binder.PushSetting("app.update");
        private void PushSent()
        {
            if (!_closing.IsCancellationRequested)
            {
                _binder.PushSetting("app.telemetrySent");
            }
        }

        private void PushPaneSeen()
        {
            if (!_closing.IsCancellationRequested)
            {
                _binder.PushSetting("app.paneSeen");
            }
        }
        private void PushGetStarted()
        {
            if (!_closing.IsCancellationRequested)
            {
                _binder.PushSetting("app.getStartedDone");
            }
        }

        /// <summary>Which connection a sign-in or sign-out is for; absent or empty means the whole account.</summary>
        private static string? ConnectionOf(JToken? payload) =>
            payload is { Type: JTokenType.String } && payload.Value<string>() is { Length: > 0 } id ? id : null;

        /// <summary>After any sync the window shows every setting again, and the firm's library is
        /// looked for again.</summary>
        private void PushSynced()
        {
            // Nothing is pushed or looked up once the bindings are disposed.
            if (_closing.IsCancellationRequested)
            {
                return;
            }
            _binder.PushAllSettings();
            LookForFirmLibraryAsync(asked: false);
        }

        private void PushLicence() => _binder.PushSetting("app.licence");

        /// <summary>A setting's effective value; null where no source gives one.</summary>
        private string? Value(string name) => _host.Settings.Get(name);

        /// <summary>Whether the setting may be changed here: not where the administrator or the firm
        /// settings pin it — except the filing method, where the firm settings leave the choice to
        /// the lawyers (<see cref="CreateSettingKeys.LawyersChooseFiling"/>).</summary>
        private bool Editable(string name) =>
            _host.Settings.SourceOf(name) is not (SettingSource.Policy or SettingSource.Firm)
            || (name == "filing" && _host.Settings.SourceOf(name) == SettingSource.Firm
                && CreateSettingKeys.LawyersChooseFiling(_host.Settings.Firm));

        /// <summary>Whether starting with Windows may be changed here: only where the administrator's
        /// policy doesn't set it, and the app doesn't already start for everyone.</summary>
        private bool StartWithWindowsEditable() =>
            _host.Policy.StartWithWindows is null
            && _host.App is { StartWithWindowsForEveryone: false };

        private const string Pinned = "Your organisation sets this, so it cannot be changed here.";
        private const string SetByFirm = "Your firm sets this in its firm settings, so it cannot be changed here.";
        /// <summary>
        /// A Firm source gets the firm-settings words; any other source gets the organisation's.
        /// </summary>
        private string Refusal(string name) =>
            _host.Settings.SourceOf(name) == SettingSource.Firm ? SetByFirm : Pinned;

        private IEnumerable<ISetting> Bindings()
        {
            // The typed addresses: each shows its value and whether it may be changed here.
            foreach ((string value, string editableKey, string name) in new[]
            {
                ("settings.templateLibrary", "settings.templateLibraryEditable", "templateLibrary"),
                ("settings.matterListSite", "settings.matterListSiteEditable", "matterList.site"),
                ("settings.matterListName", "settings.matterListNameEditable", "matterList.list"),
                ("settings.directoryServer", "settings.directoryServerEditable", "directory.server"),
                ("settings.directorySearchBase", "settings.directorySearchBaseEditable", "directory.searchBase"),
                ("settings.directoryAdmissionAttribute", "settings.directoryAdmissionAttributeEditable", "directory.admissionAttribute"),
            })
            {
                // A setting no source gives a value shows as empty.
                yield return new ReadOnlySetting<string>(value, () => Value(name) ?? string.Empty);
                yield return new ReadOnlySetting<bool>(editableKey, () => Editable(name));
            }

            // Shown as "microsoft365" where nothing names a target. A written value that isn't one
            // of FilingTargets' ids is dropped.
            yield return new Setting<string>("settings.filing",
                "settings.setFiling",
                () => CreateSettingKeys.FilingTarget(_host.Settings) ?? "microsoft365",
                value => { if (FilingTargets().Any(target => target.Id == value)) WriteUnlessPinned("filing", value); });
            yield return new ReadOnlySetting<List<ICreateFilingTarget>>("app.filingTargets",
                () => FilingTargets().Select(target => new CreateFilingTarget
                {
                    Id = target.Id,
                    Label = target.Label,
                }).ToList<ICreateFilingTarget>());
            yield return new ReadOnlySetting<bool>("settings.filingEditable",
                () => Editable("filing"));
            yield return new ReadOnlySetting<string>("settings.filingFolder",
                () => Value("documentsFolder") ?? string.Empty);

            // Where people are looked up: Entra or Active Directory.
            yield return new Setting<string, ECreateDirectorySource>(
                "settings.directorySource",
                "settings.setDirectorySource",
                () => DirectorySources.Parse(Value("directory.source")),
                value => WriteUnlessPinned("directory.source", value),
                stored => stored == "activeDirectory"
                    ? ECreateDirectorySource.ActiveDirectory
                    : ECreateDirectorySource.Entra,
                shown => shown == ECreateDirectorySource.ActiveDirectory
                    ? "activeDirectory"
                    : "entra");
            yield return new ReadOnlySetting<bool>("settings.directorySourceEditable",
                () => Editable("directory.source"));

            // The directory sources on offer: each available directory integration in the catalogue,
            // once per source.
            yield return new ReadOnlySetting<List<ICreateDirectoryChoice>>("app.directorySources",
                () => Catalogue()
                    .Where(entry => entry?.Available == true && entry.Integration?.Kind == "directory")
                    .Select(entry => (Value: DirectorySources.Parse(entry.Integration.Id), entry.Integration.Label))
                    .DistinctBy(choice => choice.Value)
                    .Select(choice => (ICreateDirectoryChoice)new CreateDirectoryChoice
                    {
                        // Any value other than "activeDirectory" shows as Entra. DistinctBy above
                        // keeps the first entry's label for each value.
                        Value = choice.Value == "activeDirectory"
                            ? ECreateDirectorySource.ActiveDirectory
                            : ECreateDirectorySource.Entra,
                        Label = choice.Label,
                    })
                    .ToList());

            yield return new Setting<bool>("settings.errorReports",
                "settings.setErrorReports",
                () => _host.Settings.IsOn("errorReports"),
                on => WriteUnlessPinned("errorReports", CreateSettingKeys.OnOff(on)));
            yield return new ReadOnlySetting<bool>("settings.errorReportsEditable",
                () => Editable("errorReports"));

            yield return new Setting<bool>("settings.usageStatistics",
                "settings.setUsageStatistics",
                () => _host.Settings.IsOn("usageStatistics"),
                on => WriteUnlessPinned("usageStatistics", CreateSettingKeys.OnOff(on)));
            yield return new ReadOnlySetting<bool>("settings.usageStatisticsEditable",
                () => Editable("usageStatistics"));

            // What to keep of a document's answers: all (the default), the printed ones only, or none.
            yield return new Setting<string, ECreateDocumentAnswers>("settings.documentAnswers",
                "settings.setDocumentAnswers",
                () => AnswersKept.Of(_host.Settings),
                value => WriteUnlessPinned("documentAnswers", value),
                stored => stored switch
                {
                    "printed" => ECreateDocumentAnswers.Printed,
                    "none" => ECreateDocumentAnswers.None,
                    _ => ECreateDocumentAnswers.All,
                },
                shown => shown switch
                {
                    ECreateDocumentAnswers.Printed => "printed",
                    ECreateDocumentAnswers.None => "none",
                    _ => "all",
                });
            yield return new ReadOnlySetting<bool>("settings.documentAnswersEditable",
                () => Editable("documentAnswers"));

            // Start with Windows: on where the app starts for everyone, else the administrator's pin,
            // else this user's choice.
            yield return new Setting<bool>("settings.startWithWindows",
                "settings.setStartWithWindows",
                () => _host.App?.StartWithWindowsForEveryone == true ? true : _host.Policy.StartWithWindows ?? _host.App?.StartWithWindows ?? false,
                on => { if (StartWithWindowsEditable()) { _host.App?.StartWithWindows = on; } });
            // The same check guards the setter and the editable flag, so the two always agree.
            yield return new ReadOnlySetting<bool>("settings.startWithWindowsEditable", StartWithWindowsEditable);

            // Whether the owner's tools may be used here, and if not, why.
            yield return new ReadOnlySetting<bool>("app.ownerTools",
                () => CreateAccess.OwnerToolsRefusal(_host, _templates) is null);
            yield return new ReadOnlySetting<ICreateOwnerToolsRefusal?>("app.ownerToolsRefused",
                () => CreateAccess.OwnerToolsRefusal(_host, _templates) is { } refused
                    ? new CreateOwnerToolsRefusal { Code = refused.Code, Message = refused.Message }
                    : null);
            // Whether the connections changed so that a restart is wanted.
            yield return new ReadOnlySetting<bool>("app.connectionsChanged",
                () => _host.App?.ConnectionsChanged == true);

            yield return new ReadOnlySetting<string?>("app.restartWords",
                () => _host.App?.RestartWords);
            yield return new ReadOnlySetting<bool>("app.oneSeat",
                () => _host.Settings.IsOneSeat());
            yield return new ReadOnlySetting<int?>("app.sourceTemplates",
                () => LibraryLocation.SourceTemplates(Value("templateLibrary")));
            // The pattern "is var" always matches, so the 0 is never used. The template count
            // includes clauses: 40 templates and 12 clauses give 52, and the clause count 12.
            yield return new ReadOnlySetting<int>("app.templateCount",
                () => TemplateCounts.Of(_templates.Offered()) is var counts ? counts.Templates + counts.Clauses : 0);
            yield return new ReadOnlySetting<int>("app.clauseCount",
                () => TemplateCounts.Of(_templates.Offered()).Clauses);

            // Automatic updates: as the administrator's policy says.
            yield return new ReadOnlySetting<bool>("app.automaticUpdates",
                () => _host.Policy.AutomaticUpdates);

            // The update service's status, where there is one.
            yield return new ReadOnlySetting<ICreateUpdate?>("app.update",
                () => _host.Updates?.Status is { } status ? CreateUpdate.From(status) : null);

            // The licence's state.
            yield return new ReadOnlySetting<ICreateLicenceState>("app.licence",
                () => CreateLicenceState.From(_host.Licence.Status, _host.Settings));

            // The About section: the version, the channel, who is signed in, and where data and logs are kept.
            yield return new ReadOnlySetting<ICreateAbout>("app.about",
                () => new CreateAbout
                {
                    Version = _host.HostVersion ?? typeof(CreateSettingsBindings).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                    Channel = _host.App?.Channel ?? string.Empty,
                    SignedInAs = _host.App?.SignedInAs,
                    DataFolder = Path.GetDirectoryName(_host.SettingsPath),
                    LogFolder = _host.App?.LogFolder,
                });

            // The settings as they are in force, and who gave each its value.
            yield return new ReadOnlySetting<List<ICreateEffectiveSetting>>("app.effectiveSettings",
                () => Shown
                    .Select(key => (ICreateEffectiveSetting)new CreateEffectiveSetting
                    {
                        // A key with no value is listed as empty.
                        Key = key,
                        Value = _host.Settings.Get(key) ?? string.Empty,
                        Source = CreateEffectiveSetting.From(_host.Settings.SourceOf(key)),
                    })
                    .ToList());

            // Each sign-in connection and its state.
            yield return new ReadOnlySetting<List<ICreateConnectionStatus>>("app.connections",
                () => (_host.App?.Connections ?? Array.Empty<ConnectionStatus>())
                    .Select(status => (ICreateConnectionStatus)new CreateConnectionStatus
                    {
                        Id = status.Id,
                        Label = status.Label,
                        SignedInAs = status.SignedInAs,
                        Problem = status.Problem,
                        ApprovalLink = status.ApprovalLink,
                        System = status.System,
                    })
                    .ToList());

            // The firm settings document, where there is one.
            yield return new ReadOnlySetting<ICreateFirmSettings?>("app.firm",
                () => _host.Settings.Firm is { } document ? CreateFirmSettings.From(document) : null);

            // The latest sync's outcome (null without an app, or before any sync).
            yield return new ReadOnlySetting<ICreateLastSync?>("app.lastSync",
                () => _host.App?.LastSync is { } last
                    ? new CreateLastSync { At = last.At.ToString("o", CultureInfo.InvariantCulture), Said = last.Report.Describe(false), Ok = last.Report.Succeeded }
                    : null);
            // …and per connector.
            yield return new ReadOnlySetting<List<ICreateConnectorSync>>("app.syncs",
                () => (_host.App?.LastSync?.Report.Connectors ?? Array.Empty<SyncReport.ConnectorSync>())
                    .Select(CreateConnectorSync.From)
                    .ToList<ICreateConnectorSync>());

            // The template libraries in the catalogue.
            yield return new ReadOnlySetting<List<ICreateLibrary>>("app.libraries",
                () => _templates.Members.Select(library => (ICreateLibrary)new CreateLibraryStatus
                {
                    Key = library.Key,
                    Name = library.Name,
                    Location = library.Entry.Location,
                    Primary = library.Primary,
                    Connection = library.Entry.Connection,
                }).ToList());

            // What the last lookup the page asked for found.
            yield return new ReadOnlySetting<List<ICreateFoundPlace>>("app.found",
                () => _found.Select(CreateFoundPlace.From).ToList());

            // The firm's libraries the last lookup found, whether a lookup is running, which of them
            // is current, the library switched from, and whether the one set is on this computer.
            yield return new ReadOnlySetting<ICreateFirmLibrary>("app.firmLibrary",
                () =>
                {
                    // Volatile.Read, since _looking is written with Interlocked on whichever
                    // thread runs the lookup.
                    CreateFirmLibrary firm = new CreateFirmLibrary { Looking = Volatile.Read(ref _looking) == 1 };
                    firm.Found = _libraries.Select(CreateFoundPlace.From).ToList();
                    firm.Current = CurrentLibrary();
                    firm.SwitchedFrom = _switchedFrom;
                    firm.LocalOnly = LibraryOnThisDisk(Value("templateLibrary"));
                    return firm;
                });

            // Whether the pane and the get-started page have been seen.
            yield return new ReadOnlySetting<bool>("app.paneSeen", () => _host.Pane.Seen);
            yield return new ReadOnlySetting<bool>("app.getStartedDone", () => _host.GetStarted.Seen);

            // The telemetry sent recently; the window is told when more is sent.
            yield return new ReadOnlySetting<List<ICreateSentTelemetry>>("app.telemetrySent",
                () => _host.Telemetry.Recent.Select(CreateSentTelemetry.From).ToList<ICreateSentTelemetry>());

            // The integrations the catalogue offers.
            yield return new ReadOnlySetting<List<ICreateIntegration>>("app.integrations",
                () => Catalogue().Select(CreateIntegration.From).ToList<ICreateIntegration>());
        }

        /// <summary>The integrations the plugins offer; an empty registry's where there are none.</summary>
        private IReadOnlyList<CatalogueEntry> Catalogue() =>
            IntegrationCatalogue.From(_plugins ?? new PluginRegistry());

        /// <summary>What documents may be filed to: each target once by its id, the demo one under its
        /// own label — the one list behind both the field's options and the check when it is written.</summary>
        private IReadOnlyList<(string Id, string Label)> FilingTargets()
        {
            // A registry gives its own list, a single target becomes a list of one, and no target
            // gives an empty list.
            IReadOnlyList<IDmsTarget> targets = _dms switch
            {
                DmsTargetRegistry registry => registry.Targets,
                { } dms => [dms],
                _ => Array.Empty<IDmsTarget>(),
            };
            // The "demo" target is shown under its own label. DistinctBy keeps the first target
            // for each id.
            return [.. new List<(string Id, string Label)>(targets
                .Select(target => (Id: target.Id, Label: target.Id == "demo" ? "Demo folder" : target.Label))
                .DistinctBy(target => target.Id))];
        }

        /// <summary>Writes a setting into the user's settings file — unless it is pinned, in which
        /// case nothing is written and the read-only field stands.</summary>
        private void WriteUnlessPinned(string name, string? value)
        {
            // A pinned setting is left as it was without an answer; the window's read-only flag
            // explains why.
            if (!Editable(name))
            {
                return;
            }
            _file.Write(name, value);
            _host.Telemetry.Track(TelemetryEvent.Of("Setting.Changed", ("setting", name), ("value", value)));
        }

        /// <summary>After a setting changed from the window's own fields: lets the app act on the new
        /// settings, where it does, then pushes every setting the window shows again.</summary>
        private async Task AfterChangeAsync(string stateKey)
        {
            // Failures are logged rather than thrown because nobody awaits this task. A
            // cancellation isn't caught and ends it without the push.
            try
            {
                if (_host.AfterSettingsChanged is { } afterwards)
                {
                    await afterwards(stateKey, _closing.Token).ConfigureAwait(false);
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Log.Warn($"The sync after '{stateKey}' changed failed", error);
            }
            // Nothing is pushed once the bindings are disposed.
            if (!_closing.IsCancellationRequested)
            {
                _binder.PushAllSettings();
            }
        }

        /// <summary>At startup, after each sync and when asked, where someone is signed in and nothing
        /// pins the library (<see cref="LibraryPinned"/>): looks for the firm's template libraries
        /// and, where exactly one turns up that isn't the one set, uses it — if none is set, or if it
        /// is the firm's home library and this computer hasn't kept its own before. Lookups not
        /// asked for wait a while after the last one.</summary>
        private async Task LookForFirmLibraryAsync(bool asked)
        {
            // Guards run in this order so that only a lookup that goes ahead sets the busy flag.
            // Interlocked.Exchange comes last and returns the old value, so a second caller sees 1
            // and leaves while the first runs. Placed earlier, a lookup then turned away by the
            // sign-in, pin or time check would leave the flag at 1 and the window busy. Time
            // example: an unasked lookup 4 minutes after the last is skipped, one 11 minutes after
            // runs, and an asked one skips this check.
            if (_host.App is not { SignedInAs: not null } app || LibraryPinned()
                || (!asked && DateTimeOffset.UtcNow - _last < LookAgainAfter)
                || Interlocked.Exchange(ref _looking, 1) == 1)
            {
                return;
            }
            // The flag is already 1 here, so this push shows the window busy before the lookup is
            // awaited.
            _binder.PushSetting("app.firmLibrary");
            try
            {
                IReadOnlyList<FoundPlace> found = await app.FirmLibrariesAsync(_closing.Token).ConfigureAwait(false);
                // Stamped as soon as the lookup returns, before the checks below, so a result
                // dropped for a pin still counts towards the ten minutes. A lookup that throws
                // leaves _last as it was, and the next unasked one may run at once.
                _last = DateTimeOffset.UtcNow;
                // The app was awaited, so disposal or a new pin may have come meanwhile. Then
                // neither the found list nor the library is touched.
                if (_closing.IsCancellationRequested || LibraryPinned())
                {
                    return;
                }
                _libraries = found;
                bool unset = string.IsNullOrWhiteSpace(Value("templateLibrary"));
                string foundCount = found.Count <= 1 ? found.Count.ToString(CultureInfo.InvariantCulture) : "several";
                string has = unset ? "none set" : CurrentLibrary() is not null ? "the one set" : "another set";
                Log.Info($"Firm library discovery: {foundCount} found; {has}");

                // && binds tighter than ||. A switch needs exactly one place found and the one set
                // not among them. It also needs either nothing set, or the found place being the
                // firm's home library while this computer hasn't kept its own. Two found, or one
                // found that is already current, switches nothing.
                if (found.Count == 1 && CurrentLibrary() is null && (unset || found[0].Home && !KeptOwn.Seen))
                {
                    // Read before UseAsync writes the new library, so a switch back has the old
                    // value.
                    string? before = Value("templateLibrary");
                    ICreateOutcome outcome = await UseAsync(found[0], _closing.Token).ConfigureAwait(false);
                    // Only a switch away from a set library that was saved can be undone. An unset
                    // library has nothing to go back to.
                    if (!unset && outcome.Done)
                    {
                        _switchedFrom = before;
                    }
                    Log.Info($"Firm library discovery: {(unset ? "used the only one found" : "switched from the library this computer set to the firm's home library")} ({(outcome.Done ? "saved" : "refused")})");
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Log.Warn("Looking for the firm's library failed", error);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Cleared in finally so every exit past the guards, cancellation included, ends
                // the busy state. The push after it lets the window show the lookup has ended,
                // except once disposed.
                Interlocked.Exchange(ref _looking, 0);
                if (!_closing.IsCancellationRequested)
                {
                    _binder.PushSetting("app.firmLibrary");
                }
            }
        }

        /// <summary>Whether the administrator or the firm settings place the library.</summary>
        private bool LibraryPinned() =>
            _host.Settings.SourceOf("templateLibrary") is SettingSource.Policy or SettingSource.Firm;

        /// <summary>How a library is told apart from another: unescaped, without trailing slashes,
        /// and regardless of case.</summary>
        private static string LibraryKey(string? value) =>
            Uri.UnescapeDataString(value?.Trim() ?? string.Empty).TrimEnd('/', '\\').ToUpperInvariant();

        /// <summary>The key of the library a found place would set; empty with nothing to go on.</summary>
        private static string LibraryKey(FoundPlace place) =>
            LibraryKey(place.Settings.TryGetValue("templateLibrary", out string? line) ? line : null);

        /// <summary>Where the library this computer has sits among what the last lookup found; null
        /// where it isn't among them, or none is set.</summary>
        private int? CurrentLibrary()
        {
            // Keys are compared after unescaping, trimming trailing slashes and upper-casing. For
            // example "c:\templates\" and "C:\Templates" both give "C:\TEMPLATES", and
            // "Shared%20Templates" matches "Shared Templates".
            string current = LibraryKey(Value("templateLibrary"));
            // An empty key never matches. A found place without a library key also gives an empty
            // key, and would otherwise count as the current library when none is set.
            int index = current.Length == 0 ? -1 : _libraries.ToList().FindIndex(place => LibraryKey(place) == current);
            return index >= 0 ? index : null;
        }

        /// <summary>The flag that marks that this computer was shown the firm's library and kept one
        /// it had already.</summary>
        private Marker KeptOwn => new(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(_host.SettingsPath)) ?? ".", "firm-library-kept-own"));

        /// <summary>Whether a library is a whole folder path on a drive of this computer — not a
        /// share's path or a network drive (<see cref="CreateFirmLibrary.LocalOnly"/>).</summary>
        internal static bool LibraryOnThisDisk(string? library)
        {
            // A share path such as \\server\templates, or a relative path, is never counted as on
            // this disk.
            if (string.IsNullOrWhiteSpace(library) || library.StartsWith(@"\\", StringComparison.Ordinal) || !Path.IsPathFullyQualified(library))
            {
                return false;
            }
            try
            {
                // The root of "C:\Templates" is "C:\". A mapped network drive is ruled out by its
                // drive type. A root DriveInfo rejects throws ArgumentException and counts as not
                // on this disk.
                return new DriveInfo(Path.GetPathRoot(library)!).DriveType != DriveType.Network;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>The fields typed into: the settings key each saves to, and what is wrong with a
        /// value (null where nothing is).</summary>
        private static readonly IReadOnlyDictionary<ECreateTextSetting, (string Editable, Func<string, string?> Problem)> TextSettings =
            new Dictionary<ECreateTextSetting, (string Editable, Func<string, string?> Problem)>
            {
                // Each check returns the words to refuse with, or null. ChangeTextAsync doesn't
                // run them on an empty value.
                [ECreateTextSetting.TemplateLibrary] = ("templateLibrary", LibraryLocation.Problem),
                [ECreateTextSetting.MatterListSite] = ("matterList.site", value =>
                    Uri.TryCreate(value, UriKind.Absolute, out Uri? address) && address.Scheme == Uri.UriSchemeHttps
                        ? null : "The matter list site is its https:// address."),
                [ECreateTextSetting.MatterListList] = ("matterList.list", _ => null),
                [ECreateTextSetting.DirectoryServer] = ("directory.server", value =>
                    LdapAddress.Parse(value) is not null ? null : "The directory server is a domain controller's name, such as dc01.firm.local, or an ldap:// address."),
                [ECreateTextSetting.DirectorySearchBase] = ("directory.searchBase", value =>
                    LdapAddress.IsDistinguishedName(value) ? null : "The search base is a distinguished name, such as OU=Staff,DC=firm,DC=local."),
                [ECreateTextSetting.DirectoryAdmissionAttribute] = ("directory.admissionAttribute", value =>
                    LdapAddress.IsAttributeName(value) ? null : "The admission attribute is an attribute's name, such as extensionAttribute1."),
            };

        /// <summary>The settings the window lists as in force, each with where its value comes from.</summary>
        public static readonly IReadOnlyList<string> Shown = [
            "templateLibrary",
            "filing",
            "filing.oneDrive",
            "filing.docId",
            "filing.docIdFormat",
            "filing.docIdPlacement",
            "filing.docIdStyle",
            "filing.docIdOldStamps",
            "filing.docIdOldStampFields",
            "matterList.site",
            "matterList.list",
            "microsoft365.tenant",
            "directory.source",
            "directory.server",
            "directory.searchBase",
            "directory.admissionAttribute",
            "culture",
            "errorReports",
            "usageStatistics",
            "documentAnswers",
            "firmLog.folder",
            "firmLog.matters",
            "fourEyes",
        ];

        /// <summary>How long a lookup for the firm's library not asked for waits after the last one.</summary>
        private static readonly TimeSpan LookAgainAfter = TimeSpan.FromMinutes(10);

        /// <summary>Creates the template and documents folders asked for — or, where neither is, both:
        /// the ones already set, or else the default ones — and saves them; documents are then filed
        /// to the folder.</summary>
        private async Task<ICreateOutcome> UseFoldersAsync(JToken? payload, CancellationToken cancellationToken)
        {
            CreateFolderMode folders = payload?.ToObject<CreateFolderMode>() ?? new CreateFolderMode();
            string? library = NormalizeFolder(folders.Library);
            string? documents = NormalizeFolder(folders.Documents);

            // Neither given: both are made, each from the folder its setting already names or else
            // the default one. One given: only that one is made and saved.
            bool neither = library is null && documents is null;
            library ??= neither ? Place("templateLibrary", "Templates") : null;
            documents ??= neither ? Place("documentsFolder", "Documents") : null;
            List<string> names = new List<string>();
            if (library is not null)
            {
                names.Add("templateLibrary");
            }
            if (documents is not null)
            {
                // A documents folder also switches filing to "folder", so the filing key's pin is
                // checked too.
                names.AddRange(new[] { "documentsFolder", "filing" });
            }
            // Every key that would be written is checked before any folder is made. A pinned key
            // refuses the whole request with nothing changed.
            if (names.FirstOrDefault(name => !Editable(name)) is { } pinned)
            {
                return Refused(Refusal(pinned));
            }
            // Folders are made one at a time. If the documents folder fails, a template folder
            // already made stays, but no setting is written, since all writes come after this
            // loop.
            foreach (string folder in new[] { library, documents }.OfType<string>())
            {
                if (!Path.IsPathFullyQualified(folder))
                {
                    return Refused($"{folder} is not a whole folder path, such as C:\\Users\\you\\Documents\\Templates.");
                }
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    return Refused("Lornetec Create couldn't make the folder " + folder + ": " + error.Message);
                }
            }
            if (library is not null)
            {
                _file.Write("templateLibrary", library);
            }
            if (documents is not null)
            {
                _file.Write("documentsFolder", documents);
                _file.Write("filing", "folder");
            }
            // "filing" follows from the documents folder, so it isn't tracked as a change of its
            // own.
            foreach (string saved in names.Where(name => name != "filing"))
            {
                _host.Telemetry.Track(TelemetryEvent.Of("Setting.Changed", ("setting", saved)));
            }
            if (_host.AfterSettingsChanged is { } afterwards)
            {
                // names is never empty here, since either both were filled in or at least one was
                // given. names[0] is "templateLibrary" where a library is saved, else
                // "documentsFolder".
                await afterwards(names[0], cancellationToken).ConfigureAwait(false);
            }
            _binder.PushAllSettings();
            return Done(library is not null
                ? documents is not null ? "Templates in " + library + ", and documents filed to " + documents + "." : "Templates in " + library + "."
                : "Documents filed to " + documents + ".");
        }

        /// <summary>Saves one typed field's value, after checking it; empty clears it.</summary>
        private async Task<ICreateOutcome> ChangeTextAsync(JToken? payload, CancellationToken cancellationToken)
        {
            CreateTextChange? change = payload?.ToObject<CreateTextChange>();
            // A missing payload, or a key with no typed field, is refused before anything is
            // checked or written.
            if (change is null || !TextSettings.TryGetValue(change.Key, out (string Editable, Func<string, string?> Problem) field))
            {
                return Refused("There is no such setting.");
            }
            if (!Editable(field.Editable))
            {
                return Refused(Refusal(field.Editable));
            }
            // Trimmed first. An empty or whitespace value skips the check and is written as empty
            // or null, which clears the setting.
            string? value = change.Value?.Trim();
            if (!string.IsNullOrEmpty(value) && field.Problem(value) is { } problem)
            {
                return Refused(problem);
            }
            _file.Write(field.Editable, value);
            _host.Telemetry.Track(TelemetryEvent.Of("Setting.Changed", ("setting", field.Editable)));
            if (_host.AfterSettingsChanged is { } afterwards)
            {
                await afterwards(field.Editable, cancellationToken).ConfigureAwait(false);
            }
            _binder.PushAllSettings();
            return Done("Saved.");
        }

        /// <summary>
        /// Looks for a matter list or a template library among what the account can reach. What turns
        /// up is shown; nothing is saved until one is used.
        /// </summary>
        private async Task<ICreateOutcome> FindAsync(JToken? payload, CancellationToken cancellationToken)
        {
            if (_host.App is not { } app)
            {
                return Refused(NoApp);
            }
            string? kind = payload is { Type: JTokenType.String } ? payload.Value<string>() : null;
            if (kind is not ("matterList" or "templateLibrary"))
            {
                return Refused("There is nothing to look for by that name.");
            }
            // Replaced even when nothing turned up, so UseFoundAsync picks only from the latest
            // results.
            _found = await app.FindAsync(kind, cancellationToken).ConfigureAwait(false);
            _binder.PushSetting("app.found");
            return _found.Count == 0
                ? Refused("No " + (kind == "matterList" ? "matter list" : "template library") + " turned up among what your account can reach. Ask your Create administrator to set it up.")
                : Done(null);
        }

        /// <summary>Uses one of the firm's libraries the last lookup found, by its place in the list.</summary>
        private async Task<ICreateOutcome> UseFirmLibraryAsync(JToken? payload, CancellationToken cancellationToken)
        {
            // A payload that isn't a JSON integer becomes -1 and is refused. The index is checked
            // against the list as it is now, which a later lookup may have replaced.
            int index = payload is { Type: JTokenType.Integer } ? payload.Value<int>() : -1;
            return index < 0 || index >= _libraries.Count
                ? Refused("That library is no longer in the list. Search again.")
                : await UseAsync(_libraries[index], cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Sets the library back to the one this computer had before the firm's was used, and
        /// marks that it keeps its own from now on.</summary>
        private async Task<ICreateOutcome> SwitchBackAsync(JToken? payload, CancellationToken cancellationToken)
        {
            // _switchedFrom is set only by a firm-library switch that was saved.
            if (_switchedFrom is not { } was)
            {
                return Refused("There is no library to switch back to.");
            }
            if (!Editable("templateLibrary"))
            {
                return Refused(Refusal("templateLibrary"));
            }
            _file.Write("templateLibrary", was);
            _host.Telemetry.Track(TelemetryEvent.Of("Setting.Changed", ("setting", "templateLibrary")));
            // With this marker the lookup no longer switches this computer to the firm's home
            // library. An unset library is still filled in.
            KeptOwn.Note();
            // Cleared so the switch back can't be repeated, and the window no longer offers it.
            _switchedFrom = null;
            Log.Info("Firm library discovery: switched back to the library this computer set; no switching on this computer from now on");
            if (_host.AfterSettingsChanged is { } afterwards)
            {
                await afterwards("templateLibrary", cancellationToken).ConfigureAwait(false);
            }
            _binder.PushAllSettings();
            return Done(null);
        }

        /// <summary>
        /// Uses one of the places the last lookup the page asked for found, by its place in the list.
        /// </summary>
        private async Task<ICreateOutcome> UseFoundAsync(JToken? payload, CancellationToken cancellationToken)
        {
            // A non-integer payload becomes -1 and is refused. The index is checked against the
            // current results, which the next FindAsync replaces.
            int index = payload is { Type: JTokenType.Integer } ? payload.Value<int>() : -1;
            return index < 0 || index >= _found.Count
                ? Refused("That is no longer in the list. Look again.")
                : await UseAsync(_found[index], cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Saves a found place's settings — refused where one of them is not a field of the
        /// window or the tenant, or is pinned — then lets the app act on them.</summary>
        private async Task<ICreateOutcome> UseAsync(FoundPlace place, CancellationToken cancellationToken)
        {
            // A found place may set only keys the typed fields save to, plus the tenant. Any other
            // key, or a pinned one, refuses the whole place.
            HashSet<string> names = TextSettings.Values.Select(setting => setting.Editable)
                .Append("microsoft365.tenant").ToHashSet(StringComparer.Ordinal);
            if (place.Settings.Keys.FirstOrDefault(key => !names.Contains(key) || !Editable(key)) is { } outside)
            {
                return Refused(Refusal(outside));
            }
            // Writes start only after every key passed, so a refusal leaves the settings file as
            // it was.
            foreach ((string name, string value) in place.Settings)
            {
                _file.Write(name, value);
                _host.Telemetry.Track(TelemetryEvent.Of("Setting.Changed", ("setting", name)));
            }
            if (_host.AfterSettingsChanged is { } afterwards)
            {
                await afterwards(place.Settings.Keys.First(), cancellationToken).ConfigureAwait(false);
            }
            _binder.PushAllSettings();
            return Done("Using " + place.Label + ".");
        }

        /// <summary>A folder as given, trimmed; null where empty.</summary>
        internal static string? NormalizeFolder(string? folder) =>
            string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();

        /// <summary>The folder a setting already names, or else the default folder by that name.</summary>
        private string Place(string key, string name) =>
            LibraryLocation.FolderOf(Value(key)) ?? DefaultFolder(name);

        /// <summary>A folder by that name in the app's own folder under the user's documents.</summary>
        internal static string DefaultFolder(string name) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lornetec Create", name);

        /// <summary>Files a test document where documents are filed, to the matter chosen — or to none,
        /// where filing doesn't need one.</summary>
        private async Task<ICreateOutcome> TestFilingAsync(JToken? payload, CancellationToken cancellationToken)
        {
            // A test filing needs both a filing target and a matter list.
            if (_dms is null || _matters is null)
            {
                return Refused(NoApp);
            }
            // A payload that isn't a string means no matter. The id is trimmed.
            string id = payload is { Type: JTokenType.String } ? (payload.Value<string>() ?? string.Empty).Trim() : string.Empty;
            MatterRecord? matter = null;
            // The matter is looked up only where an id was given. An id no longer in the list is
            // refused rather than filed without a matter.
            if (id.Length > 0 && (matter = TestFiling.MatterOf(_matters, id)) is null)
            {
                return Refused("That matter is no longer in " + _matters.Label + ". Sync, then choose it again.");
            }
            // Filing with no matter goes ahead only where the target allows it.
            if (matter is null && !_dms.FilesWithoutMatter)
            {
                return Refused(_dms.Label + " files only to a matter. Choose one to file the test document to.");
            }

            (bool filed, string report, string? link) = await TestFiling.RunAsync(_dms, matter, cancellationToken).ConfigureAwait(false);
            return new CreateOutcome { Done = filed, Message = report, Link = link };
        }

        /// <summary>Checks for a new version now; a failed check is refused with its problem.</summary>
        private async Task<ICreateOutcome> CheckForUpdateAsync(JToken? _, CancellationToken cancellationToken)
        {
            if (_host.Updates is not { } updates)
            {
                return Refused(NoApp);
            }
            UpdateStatus status = await updates.CheckAsync(cancellationToken).ConfigureAwait(false);
            // Only the Failed stage is refused; any other stage after the check is done.
            return status.Stage == UpdateStage.Failed
                ? Refused(status.Problem ?? "The check for updates failed.")
                : Done(null);
        }

        /// <summary>Activates with the typed product key, and tells the window about it.</summary>
        private async Task<ICreateOutcome> ActivateAsync(JToken? payload, CancellationToken cancellationToken)
        {
            string? key = payload?.ToObject<CreateActivation>()?.ProductKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                return Refused("Type the product key your firm was given.");
            }
            CreateActivationResult result = await _host.Licence.ActivateAsync(key).ConfigureAwait(false);
            _binder.PushSetting("app.licence");
            return result.Success ? Done("Activated.") : Refused(result.ErrorMessage ?? "The product key was not accepted.");
        }

        /// <summary>Asks for the licence now, and tells the window about it.</summary>
        private async Task<ICreateOutcome> RefreshLicenceAsync(JToken? _, CancellationToken cancellationToken)
        {
            CreateLicenceStatus status = await _host.Licence.RefreshAsync().ConfigureAwait(false);
            _binder.PushSetting("app.licence");
            // A preview counts as a current licence. Otherwise an ended licence is told apart from
            // one that couldn't be confirmed.
            return status.Licensed || status.Preview ? Done("The licence is current.")
                : Refused(status.Expired ? "The licence has ended. Type a new product key." : "Lornetec could not confirm a licence for this computer.");
        }

        /// <summary>Runs an app action, pushes every setting's value again, and answers with its
        /// report; after a sign-in, looks for the firm's library.</summary>
        private async Task<ICreateOutcome> WithApp(Func<IAppActions, Task<SyncReport>> action, bool signIn)
        {
            if (_host.App is not { } app)
            {
                return Refused(NoApp);
            }
            SyncReport report = await action(app).ConfigureAwait(false);
            _binder.PushAllSettings();
            // Only a sign-in that produced a user looks for the firm's library. asked: true skips
            // the ten-minute wait, and the lookup isn't awaited.
            if (signIn && report.SignedInAs is not null)
            {
                LookForFirmLibraryAsync(asked: true);
            }
            // A sign-in counts as done only with both success and a signed-in user; a sync needs
            // only success.
            return report.Succeeded && (!signIn || report.SignedInAs is not null)
                ? Done(report.Describe(signIn))
                : Refused(report.Describe(signIn));
        }

        private void Answer(string query, Func<JToken?, CancellationToken, Task<ICreateOutcome>> handle)
        {
            // Every handler gets the disposal token, not a per-request one. A failure other than
            // cancellation is logged, reported and answered as a refusal carrying the exception's
            // message. A cancellation passes on to KeptAliveQuery.
            KeptAliveQuery.Register(_transport, query, async payload =>
            {
                try
                {
                    return await handle(payload, _closing.Token).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    Log.Warn("A settings window request failed", error);
                    _host.ReportError?.Invoke(error);
                    return Refused(error.Message);
                }
            });
        }

        /// <summary>An answer that succeeded, optionally carrying a message.</summary>
        private static ICreateOutcome Done(string? message) => new CreateOutcome { Done = true, Message = message };

        /// <summary>An answer that refused, carrying the refusal's plain words.</summary>
        private static ICreateOutcome Refused(string message) => new CreateOutcome { Done = false, Message = message };

        private static readonly ILog Log = LogManager.GetLogger(typeof(CreateSettingsBindings));
    }
}
