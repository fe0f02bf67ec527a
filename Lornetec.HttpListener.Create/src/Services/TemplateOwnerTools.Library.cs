using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
///     The firm's template library from the owner console's point of view: what the library holds, the drafts and
///     migration progress kept in it, and, for a library whose publishing is approved in four eyes, who asked for
///     which change.
/// </summary>
public sealed partial class TemplateOwnerTools
{
    /// <summary>
    ///     The firm's library as the console lists it: which templates are in it, which ones here are not, who asks.
    /// </summary>
    public async Task<LibraryListing> LibraryAsync(CancellationToken cancellationToken, string? authoringRefused = null)
    {
        // Refusal is asked of the publisher only when one is available. Otherwise it stays null
        // and the caller's authoring refusal is used instead.
        var refused = _systems.Publisher is { IsAvailable: true } publisher
            ? await publisher.RefusalAsync(cancellationToken).ConfigureAwait(false)
            : null;
        // A refusal from the publisher takes precedence over the authoring refusal.
        refused ??= authoringRefused;
        var drafts = DraftIds();
        var (raised, submissionsProblem) = await SubmissionsAsync(cancellationToken).ConfigureAwait(false);
        var named = Namer();
        // Only pending submissions count, one per template. When a template has several, the first
        // one SubmissionsAsync returned wins.
        var submitted = raised
            .Where(submission => submission.State == "pending")
            .GroupBy(submission => submission.TemplateId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Templates listed are those from TemplateIds plus any with a pending submission, in
        // ordinal order. A template known only from its submission takes its name from it, and
        // has no versions.
        return new LibraryListing
        {
            CanPublish = _systems.Publisher?.IsAvailable == true && refused == null,
            PublishRefused = refused,
            Library = _systems.Publisher?.Description,
            Identity = _templates.Identity,
            FourEyes = FourEyesOn,
            ApproveRefused = FourEyesOn
                ? CreateAccess.ApproverRefusal(_app)?.Message
                : null,
            Submissions = FourEyesOn
                ? raised
                : null,
            SubmissionsProblem = submissionsProblem,
            Templates = [
                .. TemplateIds(drafts)
                    .Union(submitted.Keys)
                    .Order(StringComparer.Ordinal)
                    // A draft is read only for ids that have one; the submission is null when the
                    // id was never submitted.
                    .Select(id => Listed(id, LatestVersion(id), drafts.Contains(id) ? ReadDraftForm(id) : null,
                        submitted.GetValueOrDefault(id), drafts, named))
            ]
        };
    }

    /// <summary>
    ///     The drafts kept in the library, newest first, by the template they go with.
    /// </summary>
    public async Task<LibraryDraftListing> LibraryDraftsAsync(CancellationToken cancellationToken)
    {
        // Without an available publisher the listing is empty and carries no Problem, unlike
        // migration progress, which reports one.
        if (_systems.Publisher is not { IsAvailable: true } publisher)
        {
            return new LibraryDraftListing();
        }

        try
        {
            using var tree = await publisher.TreeAsync(cancellationToken).ConfigureAwait(false);
            // A library that cannot be listed also yields an empty listing without a Problem.
            if (tree is null)
            {
                return new LibraryDraftListing();
            }

            // A null listing counts as no folders. Only folders whose names pass
            // TemplateId.IsValid are read, and they are read concurrently.
            var folders = await tree.ListAsync(LibraryDrafts.Folder, cancellationToken).ConfigureAwait(false);
            var drafts = await Task.WhenAll((folders ?? [])
                .Where(folder => folder.IsFolder && TemplateId.IsValid(folder.Name))
                .Select(folder => folder.Name)
                .Select(async letter =>
                {
                    // A folder with no readable record or form is left out rather than failing
                    // the listing.
                    var saved = LibraryDrafts.ParseSaved(await tree.ReadAsync(LibraryDrafts.PathOf(letter, LibraryDrafts.SavedFile), cancellationToken).ConfigureAwait(false));
                    var form = saved is null ? null : FormOf(await tree.ReadAsync(LibraryDrafts.PathOf(letter, DraftForm), cancellationToken).ConfigureAwait(false));
                    return form is null
                        ? null
                        : new LibraryDraft { Id = letter, Name = form.Name, Kind = form.Kind, By = saved!.By, At = saved.At };
                })).ConfigureAwait(false);
            var listing = new LibraryDraftListing
            {
                Drafts = [.. drafts.OfType<LibraryDraft>().OrderByDescending(draft => draft.At)]
            };
            // Titles are recorded only when the whole listing was read.
            _systems.DraftTitles.Add(listing.Drafts.Select(draft => draft.Name));
            return listing;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates; any other failure becomes the listing's Problem.
            return new LibraryDraftListing { Problem = $"Drafts saved to the library could not be read: {ex.Message}" };
        }
    }

    /// <summary>
    ///     The migration records kept in the library, one per template, newest first.
    /// </summary>
    public async Task<MigrationProgressListing> MigrationProgressAsync(CancellationToken cancellationToken)
    {
        // On a problem the records are empty and CanRecord is false.
        var (records, problem) = await MigrationRecordsAsync(cancellationToken).ConfigureAwait(false);
        return new MigrationProgressListing
        {
            Records = [
                .. records
                    .OrderByDescending(record => record.Value.Recorded.At)
                    .Select(record => MigrationProgress.View(record.Key, record.Value, _templates.Find(record.Key)))
            ],
            Problem = problem,
            CanRecord = _systems.Publisher is { IsAvailable: true } && problem == null
        };
    }

    /// <summary>
    ///     The migration progress saved in the library, per template, and why it could not be read.
    /// </summary>
    private async Task<(IReadOnlyDictionary<string, MigrationRecord> Records, string? Problem)>
        MigrationRecordsAsync(CancellationToken cancellationToken)
    {
        // The empty dictionary goes back with every problem, so callers always get records to
        // enumerate.
        var records = new Dictionary<string, MigrationRecord>();
        if (_systems.Publisher is not { IsAvailable: true } publisher)
        {
            return (records,
                "This computer has no template library, so progress is not kept: set the firm's library in Settings first.");
        }

        try
        {
            using var tree = await publisher.TreeAsync(cancellationToken).ConfigureAwait(false);
            // ListAsync is awaited inside the using scope, so the tree is not disposed until the
            // records have been read.
            return tree is null
                ? (records, "This template library cannot be listed, so progress is not kept in it.")
                : (await MigrationProgress.ListAsync(tree, cancellationToken).ConfigureAwait(false), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (records, $"The library's migration progress could not be read: {ex.Message}");
        }
    }
}
