using Microsoft.AspNetCore.Http;

namespace Lornetec.HttpListener.Create.Transport
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Lornetec.HttpListener.Create.Configuration;
    using Lornetec.HttpListener.Create.Extensibility;
    using Lornetec.HttpListener.Create.Licensing;
    using Lornetec.HttpListener.Create.Models;
    using Lornetec.HttpListener.Create.Services;
    using Lornetec.HttpListener.Create.Sources;
    using Lornetec.HttpListener.Create.Telemetry;

    /// <summary>Runs the Library's plumbing from its own page.</summary>
    public sealed partial class CreateLibraryBindings : IDisposable
    {
        /// <summary>One instance per library, each over its own folder, rules, systems, publisher and workspace.</summary>
        private TemplateOwnerTools Tools(TemplateCatalogue.Member library)
        {
            TemplateOwnerTools tools = new TemplateOwnerTools(
                _catalogue.In(library, false),
                _systems.For(library),
                _host.Clock,
                _extensions.Importers,
                _host.Settings,
                _libraryHost.App)
            {
                // The catalogue is built from the plugins' own resolvers against the fields the firm currently has.
                Bindings = new BindingCatalogue(_extensions.Resolvers,
                    () => _host.Settings.Firm?.MatterFields ?? Array.Empty<MatterField>()),
                FirmLog = _host.FirmLog,
            };

            // The library is named only when there are several to tell apart.
            tools.LibraryName = _catalogue.Several ? library.Name : null;
            tools.PrimaryLibrary = library.Primary;
            tools.Seeds = Seeds;
            tools.DraftUploads = _draftUploads;
            tools.Gated += OnGated;
            return tools;
        }

        private void Work(TemplateCatalogue.Member library)
        {
            // Choosing the library already in use keeps the current tools and host.
            if (library == _library) return;

            // The old tools are unhooked before being replaced, so they can no longer raise
            // OnGated into this page.
            _tools.Gated -= OnGated;
            _library = library;
            _libraryHost = CreateAccess.For(_host, library);
            _tools = Tools(library);
        }

        /// <summary>Where each library may work from.</summary>
        private async Task<IReadOnlyList<LibraryChoice>> ChoicesAsync(CancellationToken cancellationToken)
        {
            List<LibraryChoice> choices = new List<LibraryChoice>();

            foreach (TemplateCatalogue.Member library in _catalogue.Members)
            {
                // Access is checked first. The publisher is only asked when access is allowed.
                string refused = CreateAccess.AuthoringRefusal(CreateAccess.For(_host, library))?.Message;

                if (refused is null)
                {
                    LibraryWorkspace area = _systems.WorkspaceFor(library);
                    ILibraryPublisher publisher = area?.Publisher;
                    // A library with no workspace, no publisher or an unavailable publisher is
                    // refused with the same message.
                    refused = publisher is { IsAvailable: true }
                        ? await publisher.RefusalAsync(cancellationToken).ConfigureAwait(false)
                        : "This computer cannot write to it.";
                }

                choices.Add(new LibraryChoice
                {
                    Key = library.Key,
                    Name = library.Name,
                    Primary = library.Primary,
                    Location = library.Entry.Location,
                    Refused = refused,
                });
            }

            return choices;
        }

        private void Authoring()
        {
            CreateError error = CreateAccess.AuthoringRefusal(_libraryHost);
            if (error is not null) throw new Rejected(error);
        }

        private FirmSettingsPublished Published(FirmSettingsPublished published, bool rollBack)
        {
            // Only a publish that went through is recorded. A failed attempt is returned
            // untouched.
            if (!published.Done) return published;
            Track("FirmSettings.Published", ("version", published.Version), ("routingChanges", published.Check.RoutingChanges.Count), ("defaults", published.Check.ChangesDefaults), ("rollBack", rollBack));
            return published;
        }

        /// <summary>Records one act with the telemetry.</summary>
        private void Track(string name, params (string Name, object Value)[] values)
            => _host.Telemetry.Track(TelemetryEvent.Of(name, values));

        /// <summary>The one bucket a template's kind is recorded as, never the words the client sees.</summary>
        private static string KindOf(string kind) => kind == "clause" ? "clause" : "template";

        /// <summary>Records a review of a template, whatever it led to.</summary>
        private SubmissionResult Reviewed(SubmissionResult result, string outcome)
        {
            Track("Template.Reviewed", ("kind", KindOf(result.Kind)), ("action", result.Action), ("outcome", outcome));
            return result;
        }

        /// <summary>Hands back one of a template's sizes as a file the page can show, or nothing when it is not there.</summary>
        /// <param name="request">The template and the size.</param>
        /// <param name="cancellationToken">Cancelled when the page has gone.</param>
        /// <returns>The file base64-encoded, or nothing when no such file exists.</returns>
        private async Task<ThumbnailFile> ThumbnailAsync(ThumbnailRef request, CancellationToken cancellationToken)
        {
            Template template = Templates.Find(request.Id, request.Version);
            // An unknown template or version gives nothing rather than an error.
            if (template is null) return null;

            string path = TemplateThumbnails.PathOf(template, request.Small);
            // A template without a file at this size also gives nothing.
            if (!File.Exists(path)) return null;

            return new ThumbnailFile(Convert.ToBase64String(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)));
        }

        private ITemplateLibrary Templates => _catalogue.In(_library, false);

        private object FirmCatalogue() => new
        {
            matterSystems = _extensions.MatterConnectors.All.Select(connector => connector.Descriptor).Select(descriptor => new
            {
                system = descriptor.System,
                label = descriptor.Label,
                description = descriptor.Description,
                settings = descriptor.Settings,
                keyField = descriptor.KeyField,
                defaultMap = descriptor.DefaultMap,
                customFields = descriptor.SupportsCustomFields,
                canDiscover = descriptor.SupportsDiscovery,
            }),
            saveTargets = _extensions.ProfileWriters.Select(writer => new
            {
                system = writer.System,
                fields = writer.WritableFields,
                prefixes = writer.Prefixes,
            }),
            fieldSources = _extensions.Resolvers.Resolvers.SelectMany(resolver => resolver.Paths).Order(StringComparer.Ordinal),

            // Every field a rule can fill.
            ruleTargets = MatterFieldMap.Targets,
        };

        /// <summary>What a source's connection could choose from.</summary>
        /// <remarks>
        /// Where no plugin reads a system there is nothing to list, and the page says so. Where a system cannot be read the result carries a message
        /// and no fields.
        /// </remarks>
        private async Task<object> DiscoverAsync(FirmMatterSource source, CancellationToken cancellationToken)
        {
            IMatterConnector connector = source is null ? null : _extensions.MatterConnectors.For(source.System);
            // A missing source or a system no plugin reads gives an empty list with a note rather
            // than an error.
            if (connector is null) return new { fields = Array.Empty<SourceField>(), note = "No plugin reads matters from this system." };

            try
            {
                return new { fields = await connector.DiscoverAsync(source, cancellationToken).ConfigureAwait(false), note = (string)null };
            }
            catch (MatterSourceUnavailableException error)
            {
                // Only an unavailable source becomes a note. Any other failure reaches the caller.
                return new { fields = Array.Empty<SourceField>(), note = error.Message };
            }
        }

        /// <summary>Reads a source and says what it yields, so setting one up can be checked.</summary>
        /// <remarks>Nothing is published.</remarks>
        private async Task<object> PreviewAsync(FirmMatterSource source, CancellationToken cancellationToken)
        {
            IMatterConnector connector = source is null ? null : _extensions.MatterConnectors.For(source.System);
            if (connector is null) return ProblemFailure("No plugin reads matters from this system.");
            // Upgraded before the map is parsed, so the preview reads the same layout a publish
            // would.
            source = MatterSourceList.Upgraded(source);

            // Checks what the author typed, so a fix is shown before it can be saved.
            MatterFieldMap map = MatterFieldMap.Parse(source.Map, source.Key);
            // Problems are listed against no firm fields, so only faults in the map itself are
            // reported.
            if (map is null) return ProblemFailure("Fix its fields first: " + string.Join(" ", MatterFieldMap.Problems(source.Map, Array.Empty<MatterField>())));

            MatterRead read;
            try
            {
                read = await connector.ReadAsync(source, map, null, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Log.Warn($"Previewing the matter source '{source.Id}' ({source.System}) failed.", error);
                // These two exceptions carry wording meant for the firm and are shown as they are.
                // Any other exception gets a lead-in.
                bool said = error is MatterSourceUnavailableException or ImanageRefusedException;
                return ProblemFailure(said ? error.Message : "It could not be read: " + error.Message);
            }

            if (read is null) return ProblemFailure("Not signed in to it on this computer. Sign in under Connections, then try again.");

            MatterRowContext context = MatterRowContext.For(source, Array.Empty<FirmConnection>());
            // The preview has no connections to resolve against, so anything depending on a
            // connection is left unresolved.
            MatterSourceCheck check = MatterSourceCheck.Of(read.Rows, map, [.. source.Map.Keys], context, source.System == "imanage-workspaces");
            IReadOnlyList<MatterRecord> matters = check.Matters;

            var samples = check.Rows.Select(each => new
            {
                number = each.Matter.Number,
                description = each.Matter.Description ?? string.Empty,
                client = each.Matter.ClientName ?? string.Empty,
                name = SourceValue.Text(each.Row.Fields.GetValueOrDefault("name")),
                named = each.Matter.NamedByWorkspace == true,
                duplicates = each.SameNumber,
                secret = each.Row.Key is not null && read.Folderless.Contains(each.Row.Key),
            });
            // Each repeated number lists how many rows share it. Only one of those rows shows as a
            // matter.
            var repeated = check.Shared.Select(each => new { number = each.Number, rows = each.Rows });
            // Each mostly empty field gives how many rows were empty out of how many were read.
            var shortfall = check.MostlyEmpty.Select(each => new { target = each.Target, empty = each.Empty, of = each.Of });
            MatterExample example = check.Example;

            return new
            {
                read = matters.Count,
                note = read.Note,
                matters = matters.Take(5).Select(matter => new { number = matter.Number, description = matter.Description ?? string.Empty, client = matter.ClientName ?? string.Empty, named = check.NamedByWorkspace.Contains(matter.Number) }),
                unnamed = check.NamedByWorkspace.Count,
                rows = samples,
                repeated,
                sharedTotal = check.SharedTotal,
                fields = shortfall,
                example = example is null ? null : new { from = example.From, values = example.Values },
                problem = matters.Count switch
                {
                    > 0 => null,
                    _ when read.Rows.Count + read.Skipped == 0 => "It is empty: there is nothing to read.",
                    _ => $"It read {read.Rows.Count + read.Skipped}, and none has a matter number. Check what fills the matter number.",
                },
            };
        }

        /// <summary>A draft's matter sources checked against what they actually read, left as words for a firm to act on.</summary>
        /// <param name="draft">What is being checked.</param>
        /// <param name="cancellationToken">Cancels the check.</param>
        /// <returns>Whatever blocks a publish, then what is worth noting, in the order each was checked.</returns>
        private async Task<(IReadOnlyList<string> Problems, IReadOnlyList<string> Warnings)> LiveMatterChecksAsync(FirmSettingsDocument draft, CancellationToken cancellationToken)
        {
            // A source unchanged since the version the draft was based on is not checked again.
            FirmSettingsDocument earlier = await Firm().ReadVersionAsync(draft.Version, cancellationToken).ConfigureAwait(false);
            // With no earlier version, the set is empty and every source is checked.
            HashSet<string> was = earlier is null ? new HashSet<string>() : MatterSourceList.Explicit(earlier).MatterSources.Select(MatterSourceHost.Fingerprint).ToHashSet(StringComparer.Ordinal);
            List<string> problems = new List<string>();
            List<string> warnings = new List<string>();

            // The iManage connections as the draft sets them up, so the sources that use them are read through them.
            Dictionary<string, (IImanageWork Work, string Library)> drafted = new Dictionary<string, (IImanageWork, string)>(StringComparer.Ordinal);
            foreach (FirmConnection connection in draft.Connections.Where(each => each.System == "imanage"))
            {
                IImanageWork iManage = _host.App?.ImanageAsDrafted(connection);
                // A connection the app cannot build as drafted is neither checked nor offered to
                // sources.
                if (iManage is null) continue;

                // A missing library is stored as an empty string, and surrounding spaces are
                // dropped.
                drafted[connection.Id] = (iManage, connection.Library?.Trim() ?? string.Empty);
                (IReadOnlyList<string> lacks, IReadOnlyList<string> caution) = await ImanageReadiness.CheckAsync(connection, iManage, cancellationToken).ConfigureAwait(false);
                problems.AddRange(lacks);
                warnings.AddRange(caution);
            }

            foreach (FirmMatterSource asWritten in MatterSourceList.Explicit(draft).MatterSources)
            {
                // Upgraded to the layout every connection reads against, so the check resolves a source exactly as the caching does.
                FirmMatterSource source = MatterSourceList.Upgraded(asWritten);
                bool throughDraft = source.System == "imanage-workspaces" && source.Connection is { } iManageConnection && drafted.ContainsKey(iManageConnection);
                // Sources read through one of the draft's own iManage connections are always
                // checked again, because the connection they read through may have changed even
                // when the source has not. The fingerprint is taken from the source as written,
                // not upgraded, to match how the earlier version's set was built.
                if (!throughDraft && was.Contains(MatterSourceHost.Fingerprint(asWritten))) continue;

                IMatterConnector connector = throughDraft
                    ? new ImanageWorkspaceConnector(each => drafted.TryGetValue(each, out (IImanageWork Work, string Library) work) ? work : null, null)
                    : _extensions.MatterConnectors.For(source.System);
                if (connector is null) continue;
                MatterFieldMap map = MatterFieldMap.Parse(source.Map, source.Key);
                if (map is null) continue;

                // The name a firm sees is the list name for a SharePoint list, else the
                // connection's label, else the connector's own label. An empty string at any step
                // falls through to the next.
                string location = source.System == "sharepoint-list" && source.List is { Length: > 0 } listName
                    ? listName
                    : draft.Connections.FirstOrDefault(each => each.Id == source.Connection)?.Label is { Length: > 0 } label
                    ? label
                    : connector.Descriptor.Label;

                MatterRead read;
                try
                {
                    using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The linked source adds a time limit on top of the caller's token. When only
                    // the time limit fires, the OperationCanceledException passes the catch filter
                    // below and the source is skipped. When the caller cancels, the exception
                    // propagates and the whole check stops.
                    wait.CancelAfter(LiveCheckWait);
                    read = await connector.ReadAsync(source, map, null, wait.Token).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // A source that cannot be read in time is published unchecked.
                    Log.Warn($"Checking the matter source '{source.Id}' before publishing could not read it; published unchecked.", error);
                    continue;
                }

                // A null read is treated as not signed in on this computer, so the source is
                // neither blocked nor warned about.
                if (read is null) continue;

                // An empty read blocks publishing only when it came through the draft's own
                // iManage connection. Any other empty source passes without a message.
                if (read.Rows.Count == 0)
                {
                    // Named only for a source read through the draft's own iManage connection.
                    if (throughDraft) problems.Add($"{location}: it reads no matters{(source.Filter is { Count: > 0 } ? " with its \"Only matters where\"" : string.Empty)}, so lawyers would find none. Check its library and which workspaces are matters.");
                    continue;
                }

                bool system = source.System == "imanage-workspaces";
                string unit = system ? "workspaces" : "list items";

                MatterSourceCheck verdict = MatterSourceCheck.Of(read.Rows, map, [.. source.Map.Keys], MatterRowContext.For(source, draft.Connections), system);
                // Rows were read but none gives a matter number. This always blocks publishing.
                if (verdict.Matters.Count == 0)
                {
                    problems.Add($"{location}: what fills the matter number gives none for any of the {read.Rows.Count} {unit} it read, so lawyers would find no matters. Change what fills the matter number.");
                    continue;
                }

                foreach (SharedNumber repeat in verdict.Shared) warnings.Add($"{location}: {repeat.Rows} {unit} would all be matter {repeat.Number}, so only one of them shows. Change what fills the matter number so each is different.");
                foreach (EmptyField empty in verdict.MostlyEmpty) warnings.Add($"{location}: {Words(empty.Target, draft)} is empty on {empty.Empty} of {empty.Of} {unit}.");
            }

            return (problems, warnings);
        }

        private static string Words(string target, FirmSettingsDocument draft)
        {
            // A known target's own words win, then a custom field's label, then the target as it
            // stands.
            if (TargetWords.GetValueOrDefault(target) is { } named) return named;
            if (MatterFieldMap.CustomName(target) is { } custom)
            {
                // The label a firm gave the value, falling back to its key only when it has none.
                return draft.MatterFields.FirstOrDefault(field => field.Name == custom)?.Label ?? custom;
            }

            return target;
        }

        /// <summary>A matter, in the shape a firm can recognise it by.</summary>
        private static object Choice(MatterRecord matter) => new
        {
            id = matter.Id,
            number = matter.Number,
            description = matter.Description ?? string.Empty,
            client = matter.ClientName ?? string.Empty,
            clientNumber = matter.ClientNumber,
        };
    }
}
