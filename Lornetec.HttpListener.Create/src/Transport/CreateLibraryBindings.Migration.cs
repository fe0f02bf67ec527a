/*
 * Registers the workspace's answers for migrating existing templates, clause proposals, the
 * library's own drafts and seed templates, each as a named `Answer<T>` handler that receives the
 * decoded request and a cancellation token. Most handlers pass the shared `_migration` state to
 * `_tools` and return whatever it produces, so the migration answers all work over one accumulated
 * set of sources. Handlers that change the library call `Authoring()` first, so if it throws,
 * nothing is changed. Unreadable folders, missing desktop app and malformed uploads are turned
 * into `Rejected` errors carrying a `CreateError` code and a message for the user.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using log4net;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The Create library workspace answers.
/// </summary>
public sealed partial class CreateLibraryBindings : IDisposable
{
    public SeedPack Seeds
    {
        // Returns the stored pack; the setter is `init`, so it can only run while the object is
        // being initialised.
        get => seedPack;
        init
        {
            seedPack = value;
            // Detaches `OnGated` from the current tools before `_tools` is replaced, so the
            // handler is not left attached to the instance being discarded.
            _tools.Gated -= OnGated;
            // Rebuilt after `seedPack` is assigned, so the new pack is already in place when
            // `Tools(_library)` runs.
            _tools = Tools(_library);
        }
    }

    /// <summary>
    /// Yields an empty list when no firm is configured or the firm has no matter fields, so callers
    /// never see null.
    /// </summary>
    private IReadOnlyList<MatterField> CurrentMatterFields() => _host.Settings.Firm?.MatterFields ?? Array.Empty<MatterField>();

    /// <summary>
    /// Builds an answer shaped like a listing, with `total` 0 and an empty `items`, plus the
    /// `problem` text explaining why nothing was listed.
    /// </summary>
    internal static object ProblemFailure(string problem) =>
        new { total = 0, items = Array.Empty<object>(), problem };

    /// <summary>
    /// Produces the same anonymous shape as `ProblemFailure`.
    /// </summary>
    internal static object ProblemFailureFor(string problem) =>
        new { total = 0, items = Array.Empty<object>(), problem };

    // ------------------------------------------------------------- the answers

    private void AnswerMigration(TemplateImporterRegistry importers)
    {
        // Adds a folder of templates by one of two routes: a document-system folder is read
        // through the desktop app, and anything else is read from disk.
        Answer<MigrationFolderRequest>("library.migration.addFolder", async (request, cancellationToken) =>
        {
            Authoring();

            IReadOnlyList<string> sources;
            // Document-system folders cannot be read from disk directly, so this branch requires
            // the desktop app to fetch the files.
            if (DmsMigrationSource.IsSystem(request.Folder))
            {
                IAppActions? app = _host.App;
                if (app is null)
                    throw new Rejected(new CreateError
                    {
                        Code = "appUnavailable", Message = "This needs the Lornetec Create app on your computer."
                    });
                MigrationFiles read;
                try
                {
                    // An `InvalidOperationException` from the app is reported as
                    // `folderUnreadable`, using the app's own message.
                    read = await app.ReadForMigrationAsync(request.Folder, cancellationToken).ConfigureAwait(false);
                }
                catch (InvalidOperationException failure)
                {
                    throw new Rejected(new CreateError { Code = "folderUnreadable", Message = failure.Message });
                }
                IReadOnlyList<string> notes = read.Notes;
                IReadOnlyList<string> added = _migration.AddFiles(read.Files
                    .Select(file => (file.Name, file.Bytes, file.Folder)), importers);
                // The app's notes come first, followed by the names of the newly added sources,
                // and this combined list is handed to `MigrationSourcesAsync`.
                sources = notes.Concat(added).ToArray();

                return await _tools.MigrationSourcesAsync(_migration, sources, cancellationToken)
                    .ConfigureAwait(false);
            }
            try
            {
                // The disk read runs on the thread pool; the token only prevents it from starting,
                // and it does not stop a read that is already under way.
                sources = await Task.Run(() => _migration.AddFolder(request.Folder, importers), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                // `DirectoryNotFoundException` is an `IOException`, so it is caught here; its
                // message is shown unchanged, while other failures get a "could not be read"
                // prefix.
                throw new Rejected(new CreateError
                {
                    Code = "folderUnreadable",
                    Message = failure is DirectoryNotFoundException
                        ? failure.Message
                        : "That folder could not be read: " + failure.Message
                });
            }

            return await _tools.MigrationSourcesAsync(_migration, sources, cancellationToken)
                .ConfigureAwait(false);
        });

        // Uploaded files arrive as base64. Every file is decoded before any of them is added, so a
        // single corrupt file rejects the whole batch and leaves the migration set unchanged.
        Answer<MigrationFilesRequest>("library.migration.addFiles", async (request, cancellationToken) =>
        {
            Authoring();

            List<(string LeafName, byte[] Bytes, string Folder)> transferred = new();
            // A null `Files` list is treated as empty, in which case `AddFiles` is called with
            // nothing to add.
            foreach (MigrationFileUpload file in request.Files ?? Array.Empty<MigrationFileUpload>())
            {
                try
                {
                    transferred.Add((
                        file.Name, Convert.FromBase64String(file.Base64), file.Folder));
                }
                catch (FormatException)
                {
                    throw new Rejected(new CreateError
                    {
                        Code = "invalidDocument", Message = file.Name + " did not arrive whole: add it again."
                    });
                }
            }
            IReadOnlyList<string> added = _migration.AddFiles(transferred, importers);

            return await _tools.MigrationSourcesAsync(_migration, added, cancellationToken)
                .ConfigureAwait(false);
        });

        // Lists the current migration sources without reporting any newly added ones, which is why
        // an empty list of names is passed.
        Answer<object>("library.migration.sources", async (_, cancellationToken) =>
            await _tools.MigrationSourcesAsync(_migration, Array.Empty<string>(), cancellationToken)
                .ConfigureAwait(false));

        Answer<object>("library.migration.clear", async (_, cancellationToken) =>
        {
            // Empties the shared migration set. Afterwards the listing is rebuilt, so the caller
            // receives the now-empty state.
            _migration.Clear();

            return await _tools.MigrationSourcesAsync(_migration, Array.Empty<string>(), cancellationToken)
                .ConfigureAwait(false);
        });

        Answer<MigrationRemoveRequest>("library.migration.remove", async (request, cancellationToken) =>
        {
            // A null `Sources` list removes nothing; either way the refreshed listing is returned.
            _migration.Remove((request.Sources ?? Array.Empty<string>()).ToArray());

            return await _tools.MigrationSourcesAsync(_migration, Array.Empty<string>(), cancellationToken)
                .ConfigureAwait(false);
        });

        Answer<MigrationReadAs>("library.migration.readAs", async (request, cancellationToken) =>
        {
            // Reads a source with the importer the user picked. It is tracked with `chosen: true`,
            // which separates it from the automatic assessment below.
            MigrationAssessment assessment = await Task.Run(
                    () => _tools.ReadMigrationAs(_migration, request.Source, request.Importer), cancellationToken)
                .ConfigureAwait(false);

            return await Kept(TrackAssessed(assessment, chosen: true), cancellationToken).ConfigureAwait(false);
        });

        Answer<MigrationSourceRef>("library.migration.assess", async (request, cancellationToken) =>
        {
            // Lets the tools choose how to read the source, and tracks the result with `chosen:
            // false`.
            MigrationAssessment answer = await Task.Run(
                    () => _tools.AssessMigration(_migration, request.Source), cancellationToken)
                .ConfigureAwait(false);

            return await Kept(TrackAssessed(answer, chosen: false), cancellationToken).ConfigureAwait(false);
        });

        // The policy flag `LockedMacroSourceShown` is passed on to `MacrosOf`, which applies it.
        Answer<MigrationSourceRef>("library.migration.macros", async (request, cancellationToken) =>
            await Task.Run(() => TemplateOwnerTools.MacrosOf(
                    _migration, request.Source, _host.Policy.LockedMacroSourceShown), cancellationToken)
                .ConfigureAwait(false));

        // Checks a finished document against a migrated source, using answers typed by the user,
        // read from an uploaded answer file, or both.
        Answer<MigrationProofRequest>("library.migration.proof", async (request, cancellationToken) =>
        {
            byte[] document = Base64(request.Document, "The finished document");
            IReadOnlyList<MigrationProofAnswer> typed = request.Answers ?? Array.Empty<MigrationProofAnswer>();
            byte[]? answerFile = Base64(request.AnswerFile, "The answer file");
            // When an answer file is present, its answers are kept only where no typed answer
            // shares the label, and the typed answers are appended. For example, file answers A
            // and B combined with typed B give A from the file and B as typed, so typed answers
            // always win.
            IReadOnlyList<MigrationProofAnswer> answers = answerFile is null
                ? typed
                : AnswersIn(answerFile, request.AnswerFileName)
                    .Where(read => typed.All(answer => answer.Label != read.Label))
                    .Concat(typed)
                    .ToArray();

            return await Task.Run(() => _tools.ProveMigration(_migration, request.Source, answers, document),
                    cancellationToken)
                .ConfigureAwait(false);
        });

        // A null `Phrases` list is sent as empty, so the layout is requested with no phrases to
        // locate.
        Answer<MigrationLayoutRequest>("library.migrationLayout", async (request, cancellationToken) =>
            await TemplateOwnerTools.MigrationOriginalLayoutAsync(
                    _migration, request.Source, request.Phrases ?? Array.Empty<string>(), cancellationToken)
                .ConfigureAwait(false));

        // `_host.App` may be null here, and it is passed through unchecked to
        // `MigrationCompare.OpenAsync`.
        Answer<MigrationCompareRequest>("library.migration.compare", async (request, cancellationToken) =>
            await MigrationCompare.OpenAsync(request.DocumentPath, request.MadePath, _host.App, cancellationToken)
                .ConfigureAwait(false));

        Answer<MigrationImportRequest>("library.migration.import", async (request, cancellationToken) =>
        {
            Authoring();
            MigrationImported imported = await _tools.ImportMigrationAsync(
                    _migration, request.Rows ?? Array.Empty<MigrationImportRow>(), cancellationToken)
                .ConfigureAwait(false);
            // `chosen` is the row count, and `drafted` plus `failed` always add up to it.
            // `notReady` counts rows that have a `Problem` whether or not they were drafted. For
            // example, 5 rows with 3 drafted and 1 problem give chosen 5, drafted 3, failed 2,
            // notReady 1.
            Track("Migration.Imported", new (string, object)[]
            {
                ("chosen", imported.Rows.Count),
                ("drafted", imported.Rows.Count(row => row.Drafted)),
                ("failed", imported.Rows.Count(row => !row.Drafted)),
                ("notReady", imported.Rows.Count(row => row.Problem is not null))
            });

            return imported;
        });

        Answer<MigrationEmailRequest>("library.migration.email", async (request, cancellationToken) =>
        {
            IReadOnlyList<string> sources = request.Sources ?? Array.Empty<string>();
            // An empty selection is rejected before the app is checked or any pack is built.
            if (sources.Count == 0)
                throw new Rejected(new CreateError
                {
                    Code = "requestInvalid", Message = "Tick the templates to send first."
                });
            if (_host.App is not { } app)
                throw new Rejected(new CreateError
                {
                    Code = "appUnavailable", Message = "This needs the Lornetec Create app on your computer."
                });
            // The zip pack is built on the thread pool; its path is what gets attached to the
            // email.
            string zip = await Task.Run(() => _tools.MigrationPack(_migration, sources, request.Report), cancellationToken)
                .ConfigureAwait(false);
            string? opened = await app.EmailLornetecAsync(zip, EmailSubject, EmailBody(sources.Count))
                .ConfigureAwait(false);
            // A null result from the app is treated the same as having no app, so the user sees
            // the `appUnavailable` message.
            if (opened is null)
                throw new Rejected(new CreateError
                {
                    Code = "appUnavailable", Message = "This needs the Lornetec Create app on your computer."
                });

            string outcome = opened;

            // Only the file name of the zip is returned, not its full path.
            return new MigrationEmail { Opened = outcome, ZipName = Path.GetFileName(zip) };
        });

        Answer<MigrationEmailRequest>("library.migration.saveZip", async (request, cancellationToken) =>
        {
            IReadOnlyList<string> sources = request.Sources ?? Array.Empty<string>();
            if (sources.Count == 0)
                throw new Rejected(new CreateError
                {
                    Code = "requestInvalid", Message = "Tick the templates to save first."
                });
            if (_host.App is not { } app)
                throw new Rejected(new CreateError
                {
                    Code = "appUnavailable", Message = "This needs the Lornetec Create app on your computer."
                });
            // The folder is chosen before packing, so a cancelled choice does no packing work at
            // all.
            string? folder = await app.ChooseFolderAsync("Choose where to save the zip", null)
                .ConfigureAwait(false);
            if (folder is null)
                return null; // The lawyer cancelled — not a failure.
            string zip = await Task.Run(() => _tools.MigrationPack(_migration, sources, request.Report),
                    cancellationToken)
                .ConfigureAwait(false);
            // The saved copy keeps the pack's file name. `overwrite: true` replaces any file with
            // that name already in the chosen folder.
            string destination = Path.Combine(folder, Path.GetFileName(zip));
            try
            {
                File.Copy(zip, destination, overwrite: true);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                // Copy failures reuse the `folderUnreadable` code, with the target folder named in
                // the message.
                throw new Rejected(new CreateError
                {
                    Code = "folderUnreadable",
                    Message = "The zip couldn't be saved in " + folder + ": " + failure.Message
                });
            }

            // Returns the saved file's name and folder so the user can be told where the zip went.
            return new MigrationZip { ZipName = Path.GetFileName(destination), Folder = folder };
        });

        Answer<object>("library.migration.progress", async (_, cancellationToken) =>
            await _tools.MigrationProgressAsync(cancellationToken).ConfigureAwait(false));

        Answer<MigrationRecordChange>("library.migration.record", async (request, cancellationToken) =>
        {
            // `Authoring()` runs first, and the change is then recorded against the shared
            // migration state.
            Authoring();
            return await _tools.RecordMigrationAsync(_migration, request, cancellationToken).ConfigureAwait(false);
        });

        // Read-only; questions shared across sources come from `_migration`, and no `Authoring()`
        // call is made.
        Answer<object>("library.migration.shared", async (_, cancellationToken) =>
            await _tools.SharedQuestionsAsync(_migration, cancellationToken).ConfigureAwait(false));

        Answer<MigrationDecisionChange>("library.migration.decide", async (request, cancellationToken) =>
        {
            // Decisions on shared questions, along with undoing them and marking something as not
            // a question, all call `Authoring()` before delegating.
            Authoring();
            return await _tools.DecideSharedAsync(_migration, request, cancellationToken).ConfigureAwait(false);
        });

        Answer<MigrationDecisionUndo>("library.migration.undoDecision", async (request, cancellationToken) =>
        {
            Authoring();
            return await _tools.UndoSharedAsync(_migration, request, cancellationToken).ConfigureAwait(false);
        });

        Answer<MigrationNotAQuestion>("library.migration.notAQuestion", async (request, cancellationToken) =>
        {
            Authoring();
            return await _tools.NotAQuestionSharedAsync(_migration, request, cancellationToken).ConfigureAwait(false);
        });

        Answer<MigrationUndo>("library.migration.undo", async (request, cancellationToken) =>
        {
            // Undoes a migration step through the tools, after the same `Authoring()` call.
            Authoring();
            return await _tools.UndoMigrationAsync(_migration, request, cancellationToken).ConfigureAwait(false);
        });
    }

    private void AnswerProposals()
    {
        // Lists the proposals; this read does not call `Authoring()`.
        Answer<object>("library.proposals", async (_, cancellationToken) =>
            await _tools.ProposalsAsync(cancellationToken).ConfigureAwait(false));

        Answer<ProposalVersionRequest>("library.proposals.compare", async (request, cancellationToken) =>
            await _tools.ProposalWordingAsync(request.Id, request.Version, cancellationToken).ConfigureAwait(false));

        Answer<ProposalRequest>("library.proposals.draft", async (request, cancellationToken) =>
        {
            Authoring();
            ProposalDrafted drafted = await _tools.DraftProposalAsync(request.Id, cancellationToken)
                .ConfigureAwait(false);
            // Tracks the decision with kind "clause" and outcome "drafted" once drafting has
            // succeeded; if drafting throws, nothing is tracked.
            Track("Proposal.Decided", new (string, object)[] { ("kind", "clause"), ("outcome", "drafted") });

            return drafted;
        });

        Answer<ProposalRequest>("library.proposals.decline", async (request, cancellationToken) =>
        {
            Authoring();
            // The decline is awaited before it is tracked, and the answer itself carries no
            // payload.
            await _tools.DeclineProposalAsync(request.Id, cancellationToken).ConfigureAwait(false);
            Track("Proposal.Decided", new (string, object)[] { ("kind", "clause"), ("outcome", "declined") });

            return null;
        });
    }

    /// <summary>The library's own drafts.</summary>
    private void AnswerLibraryDrafts()
    {
        Answer<object>("library.drafts", async (_, cancellationToken) =>
            await _tools.LibraryDraftsAsync(cancellationToken).ConfigureAwait(false));

        // Opens a library draft for editing and returns null, since the caller only needs the
        // action to have happened.
        Answer<ProposalRequest>("library.drafts.open", async (request, cancellationToken) =>
        {
            Authoring();
            await _tools.OpenLibraryDraftAsync(request.Id, cancellationToken).ConfigureAwait(false);

            return null;
        });

        Answer<ProposalRequest>("library.deleteDraft", (request, _) =>
        {
            Authoring();
            // Deletion is synchronous, so the result is wrapped in a completed task instead of
            // awaited.
            _tools.DeleteDraft(request.Id);

            return Task.FromResult<object?>(null);
        });
    }

    private void AnswerSeeds()
    {
        // The seed listing is built synchronously and returned as an already-completed task.
        Answer<object>("library.seeds", (_, _) => Task.FromResult<object?>(_tools.SeedListing()));

        Answer<SeedsRequest>("library.addSeeds", async (request, cancellationToken) =>
        {
            Authoring();

            // Takes the app's signed-in user first and falls back to the directory's current user
            // email. An empty result becomes null before being passed on, and null `Ids` are sent
            // as empty.
            string? who = _host.App?.SignedInAs ?? _systems.Directory.CurrentUser()?.Email;

            return await _tools.AddSeedsAsync(request.Ids ?? Array.Empty<string>(), cancellationToken,
                string.IsNullOrEmpty(who) ? null : who).ConfigureAwait(false);
        });

        Answer<TemplateRef>("library.updateFromSeed", (request, _) =>
        {
            Authoring();
            // Updating from a seed and carrying from a seed both call `Authoring()`; only viewing
            // seed changes skips it.
            return Task.FromResult<object?>(_tools.UpdateFromSeed(request.Id));
        });

        Answer<TemplateRef>("library.carryFromSeed", (request, _) =>
        {
            Authoring();
            return Task.FromResult<object?>(_tools.CarryFromSeed(request.Id));
        });

        // Reports how the template differs from its seed without changing anything, so it does not
        // call `Authoring()`.
        Answer<TemplateRef>("library.seedChanges",
            (request, _) => Task.FromResult<object?>(_tools.SeedChanges(request.Id)));
    }
}
