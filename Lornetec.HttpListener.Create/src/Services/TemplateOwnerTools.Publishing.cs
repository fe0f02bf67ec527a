/*
 * Reads migration state, changes shared questions, lists pending library proposals and publishes
 * drafts, each returning a result record. MigrationSourcesAsync restores the saved migration list
 * while it reads the records, and keeps the list again only when progress could be read.
 * NotAQuestionSharedAsync checks the field, then changes each template in turn and collects the
 * ones a rule still blocks. ProposalsAsync and PublishAsync both use the publisher held in
 * _systems. PublishAsync writes the new version first, then deletes the local draft and refreshes
 * the template list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>
    /// Gets the migration's sources with their records. The saved migration list is restored
    /// while the records are read. It is kept again only when the progress could be read.
    /// </summary>
    public async Task<MigrationSources> MigrationSourcesAsync(MigrationWorkspace workspace, IReadOnlyList<string> notes, CancellationToken cancellationToken)
    {
        // The restore is started without being awaited, so it runs while the records are read. It
        // is awaited before the workspace is changed.
        var restoreTask = RestoreMigrationListAsync(workspace, cancellationToken);
        var (records, progressProblem) = await MigrationRecordsAsync(cancellationToken).ConfigureAwait(false);
        await restoreTask.ConfigureAwait(false);
        workspace.Records = records;
        // When progress could not be read, the list is not kept and the problem goes back in
        // ProgressProblem.
        if (progressProblem == null)
        {
            await KeepMigrationListAsync(workspace, cancellationToken).ConfigureAwait(false);
        }

        return new MigrationSources
        {
            Sources = [.. workspace.Entries.Select(entry => ToMigrationSource(workspace, entry))],
            Notes = notes,
            ProgressProblem = progressProblem,
        };
    }

    /// <summary>
    /// Marks a field as no longer a question in each of the change's templates. The shared
    /// questions are given back with a problem naming the templates where a rule still reads it.
    /// </summary>
    public async Task<MigrationSharedQuestions> NotAQuestionSharedAsync(MigrationWorkspace workspace, MigrationNotAQuestion change, CancellationToken cancellationToken)
    {
        // This check is awaited before the loop, so if it throws, no template has been changed.
        await DecidableAsync(workspace, change.Field, change.TemplateIds, cancellationToken).ConfigureAwait(false);
        var blockedTemplates = new List<string>();
        // Repeated ids are handled once. Ids are compared ordinally, so "a" and "A" are two
        // templates.
        foreach (var templateId in change.TemplateIds.Distinct(StringComparer.Ordinal))
        {
            try
            {
                NotAQuestion(templateId, change.Field);
            }
            catch (OwnerToolsRefusedException e) when (e.Code == "questionInRules")
            {
                // Only a refusal coded questionInRules is caught. Any other exception leaves the
                // loop, and templates handled before it stay changed. The draft's name is reported
                // when it can be read, otherwise the id.
                blockedTemplates.Add(ReadDraftForm(templateId)?.Name ?? templateId);
            }
        }

        var shared = await SharedQuestionsAsync(workspace, cancellationToken).ConfigureAwait(false);
        // For blocked templates A and B the problem reads "Still a question in A, B: a rule there
        // reads it."
        return blockedTemplates.Count != 0
            ? shared with { Problem = "Still a question in " + string.Join(", ", blockedTemplates) + ": a rule there reads it." }
            : shared;
    }

    /// <summary>
    /// Lists the clause proposals still pending in the library. The listing is empty without an
    /// available library. It carries a problem when the library could not be read.
    /// </summary>
    public async Task<ProposalListing> ProposalsAsync(CancellationToken cancellationToken)
    {
        var publisher = _systems.Publisher;
        // A missing or unavailable publisher gives an empty listing with no problem, unlike a read
        // failure.
        if (publisher == null || !publisher.IsAvailable)
        {
            return new ProposalListing();
        }

        try
        {
            // The tree is disposed when the try block ends, after the proposals have been listed.
            using var tree = await publisher.TreeAsync(cancellationToken).ConfigureAwait(false);
            if (tree == null)
            {
                return new ProposalListing();
            }

            var library = LibraryClauses();
            var named = Namer();
            var proposals = await LibraryProposals.ListAsync(tree, cancellationToken).ConfigureAwait(false);
            return new ProposalListing
            {
                Proposals = [.. proposals
                    .Where(proposal => proposal.IsPending)
                    .Select(proposal => ToLibraryProposal(proposal, library, named))],
            };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation still propagates. Any other failure becomes the listing's Problem,
            // carrying the exception message.
            return new ProposalListing { Problem = "Clauses lawyers sent could not be read from the library: " + e.Message };
        }
    }

    /// <summary>
    /// Publishes the template's draft to the library as its next version, then removes the draft.
    /// </summary>
    public async Task<PublishResult> PublishAsync(string id, CancellationToken cancellationToken, string mustUpdate = null, string notes = null, string by = null, string gateReason = null)
    {
        // These refusals come before any draft file is read.
        RefuseUnderFourEyes();
        var publisher = Publisher("This computer has no template library to publish to. Set one in the Lornetec Create settings.");
        var template = await GatedAsync(id, NextFromDraft(id, mustUpdate, notes, by), gateReason, "publish", cancellationToken).ConfigureAwait(false);
        var documentBytes = await File.ReadAllBytesAsync(DraftPath(id, DraftWordTemplate), cancellationToken).ConfigureAwait(false);
        var (pageOneContent, thumbnail) = ReadyPageOne(id);
        try
        {
            await TemplatePublishing.PublishAsync(publisher, template, documentBytes, cancellationToken, thumbnail).ConfigureAwait(false);
        }
        catch (PublishRefusedException e)
        {
            // A library refusal maps to Unprocessable. I/O, access, HTTP and library write
            // failures map to LibraryRefused. Other exceptions pass through unchanged, and in
            // every such case the draft folder is left in place.
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "publishRefused", e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or HttpRequestException or LibraryWriteException)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.LibraryRefused, "libraryRefused", "The library did not take the new version: " + e.Message);
        }

        // The draft folder is deleted recursively, and only after the library took the new
        // version.
        Directory.Delete(DraftFolder(id), true);
        PageOne.Forget(DraftFolder(id));
        UnshareDraft(id);
        // With no ready thumbnail, drawing is handed to DrawPublishedLater along with the page-one
        // content.
        if (thumbnail is null)
        {
            DrawPublishedLater(publisher, template, documentBytes, pageOneContent);
        }

        Logged("published", template.Kind, id, template.Version, null);
        if (_systems.AfterPublish is { } afterPublish)
        {
            // The optional callback is awaited before the template list is refreshed.
            await afterPublish(cancellationToken).ConfigureAwait(false);
        }

        _templates.Refresh();
        // The result reports the published version together with the slots and field ids it
        // retired.
        return new PublishResult
        {
            Id = id,
            Version = template.Version,
            RetiredSlots = template.Retired.Slots,
            RetiredFields = [.. template.Retired.Fields.Select(field => field.Id)],
        };
    }
}
