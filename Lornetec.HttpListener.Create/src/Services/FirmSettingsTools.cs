using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The administrator's firm settings: read the published document, check a draft against what is published and
/// against the library, and publish it.
///
/// Lost updates are refused, not blended: a draft built on version 4 refuses to publish once version 5 is there, so
/// two administrators cannot silently overwrite each other (I3).
/// </summary>
public sealed class FirmSettingsTools
{
    public const string CurrentPath = "_firm-settings/current.json";
    public const string HistoryPath = "_firm-settings/history.json";
    public const string SignInWayOut = "Sign in under Connections, then check again.";

    private readonly ILibraryPublisher _publisher;
    private readonly ICreateSettings _settings;
    private readonly IAppActions? _app;
    private readonly TimeProvider _clock;
    private readonly Func<CancellationToken, Task>? _afterPublish;

    public FirmSettingsTools(
        ILibraryPublisher publisher,
        ICreateSettings settings,
        IAppActions? app,
        TimeProvider clock,
        Func<CancellationToken, Task>? afterPublish = null)
    {
        _publisher = publisher;
        _settings = settings;
        _app = app;
        _clock = clock;
        _afterPublish = afterPublish;
    }

    /// <summary>
    /// Version 5 lives at "_firm-settings/versions/5/firm.json". Version files are never
    /// overwritten; the pointer at CurrentPath names the current one.
    /// </summary>
    public static string VersionPath(int version) => $"_firm-settings/versions/{version}/firm.json";

    public TemplateCatalogue? Libraries { get; init; }

    public BindingResolverRegistry? Resolvers { get; init; }

    /// <summary>
    /// The plug-in's profile writers, so the checks can say what Create believes a binding will not deliver — before
    /// it is published, not at the moment a lawyer saves and wonders why a field is empty.
    /// </summary>
    public IReadOnlyList<IProfileWriter> ProfileWriters { get; init; } = Array.Empty<IProfileWriter>();

    /// <summary>An administrator, or anyone when there is no app to ask or the firm is a single seat.</summary>
    private bool Administrator(FirmSettingsDocument? current, FirmSettingsDocument? draft = null) =>
        _app == null || CreateRoles.IsAdministrator(_app.Roles) || Alone(current, draft);

    /// <summary>A template owner, or anyone when there is no app to ask or the firm is a single seat.</summary>
    private bool Owner(FirmSettingsDocument? current, FirmSettingsDocument? draft = null) =>
        _app == null || CreateRoles.IsTemplateOwner(_app.Roles) || Alone(current, draft);

    /// <summary>
    /// A single-seat firm: the published settings say so, or, before the first publish, the draft does.
    /// </summary>
    private static bool Alone(FirmSettingsDocument? current, FirmSettingsDocument? draft) =>
        OneSeat(current) || (current is null && OneSeat(draft));

    private static bool OneSeat(FirmSettingsDocument? document) =>
        document?.Settings.TryGetValue("seats", out var seats) == true && CreateSettingKeys.IsOneSeat(seats);

    public async Task<FirmSettingsListing> ReadAsync(CancellationToken cancellationToken)
    {
        var current = await CurrentAsync(cancellationToken).ConfigureAwait(false);

        // What is shown never carries the firm's telemetry secret.
        var visible = current is null
            ? null
            : MatterSourceList.Explicit(current) with
            {
                TelemetrySecret = null,
                DraftingAids = await DraftingAidsAsync(cancellationToken).ConfigureAwait(false) ?? current.DraftingAids ?? DraftingAids.Default
            };

        return new FirmSettingsListing
        {
            Current = visible,
            History = [.. (await HistoryAsync(cancellationToken).ConfigureAwait(false)).OrderByDescending(entry => entry.Version)],
            CanChangeRouting = Administrator(current),
            CanChangeDefaults = Owner(current),
            CanChooseSeats = current is null || Administrator(current),
            SignedOut = _app is { Roles: null },
            Refusal = _publisher.IsAvailable
                ? await _publisher.RefusalAsync(cancellationToken).ConfigureAwait(false)
                : "No template library is set, so firm settings have nowhere to go."
        };
    }

    public async Task<FirmSettingsCheck> CheckAsync(FirmSettingsDocument draft, CancellationToken cancellationToken)
    {
        var current = await CurrentAsync(cancellationToken).ConfigureAwait(false);
        var aids = await DraftingAidsAsync(cancellationToken).ConfigureAwait(false);
        return Check(draft, current, aids);
    }

    public async Task<FirmSettingsPublished> PublishAsync(FirmSettingsDocument draft, bool confirmed, CancellationToken cancellationToken)
    {
        var current = await CurrentAsync(cancellationToken).ConfigureAwait(false);
        var aids = await DraftingAidsAsync(cancellationToken).ConfigureAwait(false);
        var check = Check(draft, current, aids);
        // Problems are returned, not thrown, so the caller gets the full check to show. Nothing is
        // written.
        if (check.Problems.Count > 0)
        {
            return new FirmSettingsPublished { Check = check };
        }

        // The role checks come before the confirmation, so someone who may not publish is refused
        // outright instead of being asked to confirm first.
        if (check.RoutingChanges.Count > 0 && !Administrator(current, draft))
        {
            throw Refused("notAdministrator",
                "Only a Create administrator can change your firm's organisations, systems or filing. Your IT team " +
                "gives the role in Microsoft Entra.");
        }

        if (check.ChangesDefaults && !Owner(current, draft))
        {
            throw Refused("notTemplateOwner", "Only a template owner or a Create administrator can change your firm's defaults.");
        }

        if (check.RoutingChanges.Count > 0 && !confirmed)
        {
            return new FirmSettingsPublished { NeedsConfirmation = true, Check = check };
        }

        var version = await CurrentVersionAsync(cancellationToken).ConfigureAwait(false) ?? 0;
        // The draft carries the version it was read at, 0 before the first publish. Only an exact
        // match goes on: a draft read at version 4 publishes 5, but once someone else has
        // published 5, 4 no longer matches and the publish is refused rather than merged.
        if (draft.Version != version)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "firmSettingsChanged",
                $"{current?.PublishedBy ?? "Someone"} published version {version} after you started. Read their settings, then make your change again.");
        }

        // The draft's own firm ID and telemetry secret are never used. Both come from the
        // published settings, and are made only on the first publish: a new GUID, and 32 random
        // bytes written as 64 hex characters. Reads strip the secret, so this is the only place
        // that sets it.
        var published = MatterSourceList.Explicit(draft) with
        {
            Version = version + 1,
            Libraries = [.. draft.Libraries.Select(IdentifiedHere)],
            FirmId = current?.FirmId ?? Guid.NewGuid().ToString(),
            TelemetrySecret = current?.TelemetrySecret ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            PublishedBy = _app?.SignedInAs,
            PublishedAt = _clock.GetUtcNow()
        };

        // The settings file first and the pointer last: whatever fails, the pointer still names the old version.
        if (!await _publisher.CreateAsync(VersionPath(published.Version), Encoding.UTF8.GetBytes(FirmSettings.ToJson(published)), cancellationToken).ConfigureAwait(false))
        {
            // Racing someone else's publish: the settings already seen said nothing had changed, so a generic
            // "something went wrong" would retry into exactly the same conflict (I3).
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "firmSettingsChanged",
                "Someone published firm settings just now. Read them again, then make your change.");
        }

        // The lawyers' drafting marks are one document the firm publishes beside its settings, written only when
        // they differ from what the library holds. A firm that has never chosen them publishes nothing, and everyone sees
        // the built-in defaults.
        var aidsChange = AidsChange(published, aids);
        if (aidsChange != null)
        {
            // A draft without marks writes nothing here, so the library's existing marks stay as
            // they are. This file sits outside the numbered versions.
            await _publisher.WriteAsync("drafting-aids.json", Encoding.UTF8.GetBytes(aidsChange.ToJson()), cancellationToken).ConfigureAwait(false);
        }

        // The pointer moves only after the version file and the marks are written. History and the
        // later steps follow it.
        await _publisher.WriteAsync(CurrentPath, Encoding.UTF8.GetBytes(FirmSettings.CurrentJson(published.Version)), cancellationToken).ConfigureAwait(false);

        var earlier = await HistoryAsync(cancellationToken).ConfigureAwait(false);
        // History is read again here and the new entry appended to it.
        var entries = earlier.Append(new FirmSettingsHistoryEntry(published.Version, published.PublishedBy, published.PublishedAt, published.Note));
        await _publisher.WriteAsync(HistoryPath, JsonSerializer.SerializeToUtf8Bytes(entries, Json), cancellationToken).ConfigureAwait(false);

        // Turning proposals on sets up the library's proposals folder.
        if (published.ProposalsOn)
        {
            // This runs on every publish with proposals on, not only the one that turns them on.
            await LibraryProposals.SetUpAsync(_publisher, cancellationToken).ConfigureAwait(false);
        }

        // Whatever else waits for the firm's settings to be published.
        if (_afterPublish is not null)
        {
            // This runs last, and only after the pointer and history are written.
            await _afterPublish(cancellationToken).ConfigureAwait(false);
        }

        return new FirmSettingsPublished { Done = true, Version = published.Version, Check = check };
    }

    /// <summary>
    /// A published version as it would be published again now, without the telemetry secret; <c>null</c> when it is
    /// missing or cannot be read.
    /// </summary>
    public async Task<FirmSettingsDocument?> ReadVersionAsync(int version, CancellationToken cancellationToken)
    {
        var written = await _publisher.ReadAsync(VersionPath(version), cancellationToken).ConfigureAwait(false);
        if (written != null && FirmSettings.Parse(Encoding.UTF8.GetString(written)) is { } settings)
        {
            // The secret is stripped after the libraries are identified and the marks defaulted.
            return AsPublishedNow(settings) with { TelemetrySecret = null };
        }

        return null;
    }

    private FirmSettingsDocument AsPublishedNow(FirmSettingsDocument settings) =>
        MatterSourceList.Explicit(settings) with
        {
            Libraries = [.. settings.Libraries.Select(IdentifiedHere)],
            DraftingAids = settings.DraftingAids ?? DraftingAids.Default
        };

    /// <summary>A previous version of the firm settings, and what it would leave behind — nothing until confirmed.</summary>
    public async Task<FirmSettingsPublished> RollBackAsync(int version, bool confirmed, CancellationToken cancellationToken)
    {
        var written = await _publisher.ReadAsync(VersionPath(version), cancellationToken).ConfigureAwait(false)
            ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "firmSettingsVersionNotFound",
                $"Version {version} of the firm settings is not in the library.");

        var earlier = FirmSettings.Parse(Encoding.UTF8.GetString(written))
            ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "firmSettingsUnreadable",
                $"Version {version} of the firm settings cannot be read.");

        // Version 0 is "never published yet", which the publish below reads as "nothing changed under you" (I3).
        return await PublishAsync(earlier with
        {
            Note = $"Rolled back to version {version}.",
            Version = await CurrentVersionAsync(cancellationToken).ConfigureAwait(false) ?? 0
        }, confirmed, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Stamps a library the firm's catalogue already knows with its ID.</summary>
    private FirmLibrary IdentifiedHere(FirmLibrary library)
    {
        // An ID already set is kept. Otherwise the first catalogue member at the same location
        // supplies it, and a library the catalogue doesn't know stays without one.
        if (library.LibraryId == null && Libraries?.Members.FirstOrDefault(member =>
                LibraryList.SameLocation(member.Entry.Location, library.Location))?.LibraryId is { } identifier)
        {
            return library with { LibraryId = identifier.ToString() };
        }

        return library;
    }

    private FirmSettingsCheck Check(FirmSettingsDocument draft, FirmSettingsDocument? current, DraftingAids? aids)
    {
        var problems = FirmSettings.Problems(draft).ToList();
        problems.AddRange(MatterSourceList.ImanageFolderProblems(draft.MatterSources, draft.Connections));

        // A setting must be both present or both absent. Exactly one of the two is a problem.
        if ((SettingValue(draft, "matterList.site") == null) != (SettingValue(draft, "matterList.list") == null))
        {
            problems.Add("The matter list needs both its site and its name, or neither.");
        }

        if (SettingValue(draft, "matterList.site") is { } address &&
            (!Uri.TryCreate(address, UriKind.Absolute, out var site) || site.Scheme != Uri.UriSchemeHttps))
        {
            problems.Add("The matter list site is its https:// address.");
        }

        // Problems block the publish: documents filed somewhere that cannot be read back.
        var filing = SettingValue(draft, "filing");
        // microsoft365 and demo need no connection. Any other filing target must match some
        // connection's system through DmsTargetIds.
        if (filing != null
            && filing is not ("microsoft365" or "demo")
            && !draft.Connections.Any(connection => DmsTargetIds.ForSystem(connection.System) == filing))
        {
            problems.Add(FirmSystems.All.Contains(filing)
                ? $"Documents cannot file to {FirmSystems.Name(filing)} until it is added under Organisations."
                : $"'{filing}' is not a document system this Create files to.");
        }

        // What changing routing would send somewhere else.
        var routing = new List<string>();
        // Connection IDs must be unique within the published settings, because ToDictionary throws
        // on a duplicate key.
        var before = current?.Connections.ToDictionary(connection => connection.Id, StringComparer.Ordinal) ?? new Dictionary<string, FirmConnection>();
        foreach (var connection in draft.Connections)
        {
            if (!before.TryGetValue(connection.Id, out var old))
            {
                routing.Add($"Adds {connection.Label ?? connection.Id}: lawyers sign in to it, and its matters file through it.");
                continue;
            }

            // Record equality compares collection members by reference. Nulling these three leaves
            // every other field compared by value; libraries and profile are compared in the
            // branches below.
            if (old with { Profile = null, DocumentClass = null, Libraries = null } != connection with { Profile = null, DocumentClass = null, Libraries = null })
            {
                routing.Add($"Changes {connection.Label ?? connection.Id}: lawyers may have to sign in to it again.");
            }
            else if (!(old.Libraries ?? Array.Empty<string>()).SequenceEqual(connection.Libraries ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase)
                     || (old.Libraries == null) != (connection.Libraries == null))
            {
                // The comparison above leaves the libraries out: narrowing an iManage connection to another class of
                // matters is a routing change, and rides the same confirmation.
                routing.Add($"Changes which iManage libraries {connection.Label ?? connection.Id}'s matters come from.");
            }
            else if (!FirmProfiles.Same(FirmProfiles.Of(old), FirmProfiles.Of(connection)))
            {
                // The profile is what the document itself is found again by, so changing it — even with the
                // connection unchanged — changes which organisation's DMS may refuse a matter that used to file.
                routing.Add($"Changes what documents filed through {connection.Label ?? connection.Id} are profiled with.");
            }
        }

        var beforeSources = current?.MatterSources.ToDictionary(source => source.Id, StringComparer.Ordinal) ?? new Dictionary<string, FirmMatterSource>();
        foreach (var source in draft.MatterSources)
        {
            if (!beforeSources.TryGetValue(source.Id, out var old))
            {
                routing.Add($"Adds the matter source {source.Id}: every lawyer's Create reads its matters at the next sync.");
            }
            else if (MatterSourceList.ToJson(new[] { old }) != MatterSourceList.ToJson(new[] { source }))
            {
                routing.Add($"Changes the matter source {source.Id}: every lawyer's Create reads all of it again at the next sync.");
            }
        }
        foreach (var removed in beforeSources.Keys.Except(draft.MatterSources.Select(source => source.Id), StringComparer.Ordinal))
        {
            routing.Add($"Removes the matter source {removed}: lawyers can no longer choose its matters, and Update answers finds nothing new for documents made for them.");
        }

        foreach (var removed in before.Keys.Except(draft.Connections.Select(connection => connection.Id), StringComparer.Ordinal))
        {
            routing.Add($"Removes {before[removed].Label ?? removed}: documents filed through it can no longer be read back from Create.");
        }

        var beforeLibraries = (current?.Libraries ?? Array.Empty<FirmLibrary>()).ToDictionary(library => library.Id, StringComparer.Ordinal);
        foreach (var library in draft.Libraries)
        {
            if (!beforeLibraries.TryGetValue(library.Id, out var old))
            {
                routing.Add($"Adds the template library {library.Name ?? library.Id}: every lawyer's Create offers its templates beside the firm's others.");
            }
            else if (!LibraryList.SameLocation(old.Location, library.Location) || old.Connection != library.Connection)
            {
                routing.Add($"Changes where the template library {library.Name ?? library.Id} is read from: lawyers' copies follow at their next sync.");
            }
        }
        foreach (var removed in beforeLibraries.Keys.Except(draft.Libraries.Select(library => library.Id), StringComparer.Ordinal))
        {
            routing.Add($"Removes the template library {beforeLibraries[removed].Name ?? removed}: its templates are no longer offered, and its documents' answers cannot be updated until it is back.");
        }

        // Defaults are a template owner's edit; routing an administrator's.
        var changesDefaults = Playbooks.Changed(current?.Playbooks ?? Array.Empty<Playbook>(), draft.Playbooks)
            || (current?.ProposalsOn ?? false) != draft.ProposalsOn
            || AidsChange(draft, aids) != null
            || current?.AttachTemplate != draft.AttachTemplate;

        // Which APPROVED FILES the serious playbooks name: a missing one is a note to publish, not a reason to
        // block — it only begins to matter when someone submits under that playbook, so it stops at the check that
        // says what is missing (the publish-time check). Skipped offline: the types come from the library.
        if (Libraries != null)
        {
            problems.AddRange(Playbooks.Problems(draft.Playbooks, Libraries));
        }

        // Every other setting counts as a default or as a routing change, by its section.
        foreach (var (key, section) in FirmSettings.Settable)
        {
            var was = SettingValue(current, key);
            var now = SettingValue(draft, key);
            // SettingValue reads blank as unset, so changing "" to " " is no change. Before the
            // first publish, every setting the draft fills counts as changed.
            if (was != now)
            {
                if (section == FirmSettings.Section.Defaults)
                {
                    changesDefaults = true;
                }
                else
                {
                    routing.Add($"{FirmSettingWords.Label(key)}: {FirmSettingWords.Value(key, was)} becomes {FirmSettingWords.Value(key, now)}, for everyone.");
                }
            }
        }

        var warnings = new List<string>();

        // A folder on a drive letter can be a different folder on every computer.
        foreach (var connection in draft.Connections.Where(connection => connection.System == "folder" && connection.Path is { Length: > 1 } path && path[1] == ':'))
        {
            warnings.Add($"{connection.Label ?? connection.Id} is on a drive letter, which can name another folder on another computer. A \\\\server\\share address is the same on every one.");
        }

        // An organisation this computer has not signed in to cannot be checked from here.
        var statuses = (_app?.Connections ?? Array.Empty<ConnectionStatus>()).Where(status => status.Id != null).ToDictionary(status => status.Id!, StringComparer.Ordinal);
        foreach (var connection in draft.Connections)
        {
            // A connection this computer has no status for warns only when it is Microsoft 365.
            if (!statuses.TryGetValue(connection.Id, out var status))
            {
                // Create only learns of an organisation it did not already have from its own copy of the
                // document at startup, so a brand-new one cannot be used until it restarts.
                if (connection.System == "microsoft365")
                {
                    warnings.Add($"{connection.Label ?? connection.Id} is new: once you publish, restart Lornetec Create to use it on this computer.");
                }
            }
            else if (status.SignedInAs == null)
            {
                warnings.Add($"{status.Label} isn't signed in on this computer, so Create couldn't check it. Sign in under Connections, then check again.");
            }
        }

        if (draft.MatterSources.Count > 0)
        {
            // A field this draft defines counts as filled if ANY matter source's map targets it as `custom.<name>`.
            foreach (var field in draft.MatterFields.Where(field => !draft.MatterSources.Any(source => source.Map.ContainsKey("custom." + field.Name))))
            {
                warnings.Add($"No matter source fills the firm's field {field.Label ?? field.Name}: templates asking for it get nothing, and lawyers type it themselves.");
            }
        }

        // The warning appears only when proposals are being turned on, not on later publishes that
        // keep them on.
        if (draft.ProposalsOn && current?.ProposalsOn != true)
        {
            warnings.Add("Lawyers can send clauses only once they can write to the library's _proposals folder. Create makes the folder when you publish; then give your lawyers' group Contribute on it (SharePoint: the folder's Manage access) or Modify (a network share), and on nothing else.");
        }

        // A binding that filled once and now does not: left silent it is invisible — the lawyer just retypes.
        warnings.AddRange(UnfilledBindings(draft));

        // A PROFILE Create cannot write into is left blank without a word unless someone says so here — and the
        // way that hurts is silent, because the document still files and still records.
        warnings.AddRange(UnwrittenProfiles(draft));

        return new FirmSettingsCheck
        {
            Problems = problems,
            Warnings = warnings,
            RoutingChanges = routing,
            ChangesDefaults = changesDefaults
        };
    }

    /// <summary>
    /// Warnings, not publish problems: a binding left unfilled degrades to typing, which the product tolerates.
    /// It is still a thing a firm should know before publishing what it thinks is one filled form.
    /// </summary>
    private IEnumerable<string> UnfilledBindings(FirmSettingsDocument draft)
    {
        // This is an iterator, so nothing here runs until the caller enumerates it.
        if (Libraries == null)
        {
            // Offline, there is no catalogue to enumerate — and no claim to make either ("we could not check" is
            // not "everything filled").
            yield break;
        }

        var bindings = new BindingCatalogue(Resolvers ?? CreateExtensions.BuiltIn().Resolvers, () => draft.MatterFields);
        foreach (var template in Libraries.Offered())
        {
            foreach (var problem in bindings.Problems(template))
            {
                yield return $"{template.Name} asks for '{problem.Path}' (question '{problem.FieldId}'), {problem.Reason}: lawyers type it themselves.";
            }
        }
    }

    /// <summary>The profile a document's DMS is asked to make that Create cannot write — said as a warning,
    /// because unset is a legal value and the only harm is that the profile looks bare.</summary>
    private IEnumerable<string> UnwrittenProfiles(FirmSettingsDocument draft)
    {
        var bindings = new BindingCatalogue(Resolvers ?? CreateExtensions.BuiltIn().Resolvers, () => draft.MatterFields);
        foreach (var connection in draft.Connections)
        {
            // Connections without a profile, or with no writer for their system, are passed over
            // without a warning.
            if (FirmProfiles.Of(connection) is not { } profile) continue;

            if (ProfileWriters.FirstOrDefault(writer => writer.System == connection.System) is not { } writer) continue;

            var name = connection.Label ?? connection.Id;
            foreach (var (field, value) in profile)
            {
                // A writer with no WritableFields list takes every field. Field names are matched
                // ignoring case.
                if (writer.WritableFields is { } writable
                    && !writable.Contains(field, StringComparer.OrdinalIgnoreCase))
                {
                    yield return $"{name}'s profile sets {field}, which {FirmSystems.Name(connection.System)} does not take from Create: it is left unset.";
                }

                // A literal or a template this Create understands is one this profile understands — at publish time,
                // not filing time. Anything else is NAMED and SKIPPED, not refused.
                if (!value.StartsWith("=", StringComparison.Ordinal)
                    && !writer.Prefixes.Any(prefix => value.StartsWith(prefix, StringComparison.Ordinal))
                    && bindings.Reason(value) is { } reason)
                {
                    yield return $"{name}'s profile fills {field} from '{value}', {reason}: it is left unset.";
                }
            }
        }
    }

    private async Task<FirmSettingsDocument?> CurrentAsync(CancellationToken cancellationToken)
    {
        if (await CurrentVersionAsync(cancellationToken).ConfigureAwait(false) is not { } version)
        {
            return null;
        }

        var published = await _publisher.ReadAsync(VersionPath(version), cancellationToken).ConfigureAwait(false);
        // When the pointer names a version whose file is missing, the local copy of the firm
        // settings stands in. Content that does not parse gives whatever Parse returns.
        return published == null ? _settings.Firm : FirmSettings.Parse(Encoding.UTF8.GetString(published));
    }

    /// <summary>
    /// The drafting marks that must be uploaded beside the firm's settings, or <c>null</c> when they are already what
    /// the library holds — republishing an unchanged setting writes nothing.
    /// </summary>
    private static DraftingAids? AidsChange(FirmSettingsDocument draft, DraftingAids? current)
    {
        var usable = draft.DraftingAids is { } marks ? DraftingAids.Usable(marks) : null;
        // Null when the draft has no marks, when they are not usable, or when their JSON matches
        // what the library holds, or the defaults if it holds none. A draft carrying exactly the
        // defaults on a firm that never chose any therefore writes nothing.
        return usable == null || usable.ToJson() == (current ?? DraftingAids.Default).ToJson() ? null : usable;
    }

    /// <summary>Null when the firm has chosen none.</summary>
    private async Task<DraftingAids?> DraftingAidsAsync(CancellationToken cancellationToken) =>
        await _publisher.ReadAsync("drafting-aids.json", cancellationToken).ConfigureAwait(false) is { } bytes
            ? DraftingAids.Parse(Encoding.UTF8.GetString(bytes))
            : null;

    /// <summary>A setting's value, or <c>null</c> when it is unset or blank.</summary>
    internal static string? SettingValue(FirmSettingsDocument? document, string key) =>
        document?.Settings.TryGetValue(key, out var value) == true && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>The published version, or <c>null</c> before the first.</summary>
    private async Task<int?> CurrentVersionAsync(CancellationToken cancellationToken)
    {
        var bytes = await _publisher.ReadAsync(CurrentPath, cancellationToken).ConfigureAwait(false);
        return bytes == null ? null : FirmSettings.ParseCurrent(Encoding.UTF8.GetString(bytes));
    }

    private async Task<IReadOnlyList<FirmSettingsHistoryEntry>> HistoryAsync(CancellationToken cancellationToken)
    {
        var bytes = await _publisher.ReadAsync(HistoryPath, cancellationToken).ConfigureAwait(false);
        if (bytes == null) return Array.Empty<FirmSettingsHistoryEntry>();

        try
        {
            // A history file holding the JSON literal null reads as an empty list.
            return JsonSerializer.Deserialize<List<FirmSettingsHistoryEntry>>(bytes, Json) ?? new List<FirmSettingsHistoryEntry>();
        }
        catch (JsonException)
        {
            // A corrupt history must not take the settings down with it.
            return Array.Empty<FirmSettingsHistoryEntry>();
        }
    }

    private static OwnerToolsRefusedException Refused(string code, string message) =>
        new(OwnerToolsRefusedException.Kinds.Invalid, code, message);

    /// <summary>
    /// A copy of the shared options, so indenting the history does not change them for other
    /// callers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(CreateJson.Options) { WriteIndented = true };
}
