#pragma warning disable

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Lornetec.HttpListener.Common;

namespace Lornetec.HttpListener.Create.Transport
{

    /// <summary>
    /// Add a batch of seed-only template ids to a library.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryAddSeeds {
        /// <summary>
        /// A null list drops the "response" key under NullValueHandling.Ignore, but an empty list
        /// is still written as []. Clients can therefore tell no result apart from no assigned ids.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ISeedsRequest Request { get; set; }

        /// <summary>
        /// List of wording template ids assigned to the library.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Response { get; set; }
    }

    /// <summary>
    /// Approve a pending proposal, which updates the published library.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryApprove {
        /// <summary>
        /// Approve and reject both return ISubmissionResult, and edit-again also takes
        /// ISubmissionRef, so changing either type affects several endpoints.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ISubmissionRef Request { get; set; }

        /// <summary>
        /// Id of newly merged published library version.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        ISubmissionResult Response { get; set; }
    }

    /// <summary>
    /// Start a draft from a seed, i.e. title and wording are both empty.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryCarryFromSeed {
        /// <summary>
        /// ITemplateRef is also the request for wording read, draft creation, fixtures, gate and
        /// open-in-Word. A change to it reaches all six endpoints.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ITemplateRef Request { get; set; }

        /// <summary>
        /// State after all changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IDraftSaved Response { get; set; }
    }

    /// <summary>
    /// Import a Clause Bank batch as proposals.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryClauseBankImport {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IClauseBankImportRequest Request { get; set; }

        /// <summary>
        /// Status for the ids processed, plus the new library version assigned to the proposal.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IClauseBankImported Response { get; set; }
    }

    /// <summary>
    /// Read records from a Clause Bank.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryClauseBankRead {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IClauseBankReadRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IClauseBankProposal Response { get; set; }
    }

    /// <summary>
    /// Change the locked status of a clause.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryClauseInTemplate {
        /// <summary>
        /// Always null, so with NullValueHandling.Ignore the serialized reply has no "response" key
        /// at all.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IClauseInTemplateRequest Request { get; set; }

        /// <summary>
        /// Always null.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Show wording content for a clause.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryClauseWording {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ITemplateRef Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IClauseWording Response { get; set; }
    }

    /// <summary>
    /// Get a page of lists of clauses for a library, filtered to each clause's latest version by default.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryClauses {
        /// <summary>
        /// Request is object, so any paging or latest-version options travel untyped and the type
        /// enforces no shape.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        /// <summary>
        /// As with the other list responses, null omits the key and an empty page is written as [].
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        List<IClauseOverview> Response { get; set; }
    }

    /// <summary>
    /// Delete a draft.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryDeleteDraft {
        /// <summary>
        /// Null per the summary, so the key is omitted on the wire.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ILibraryDraftRef Request { get; set; }

        /// <summary>
        /// Always null.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Delete a proposal fixture.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryDeleteFixture {
        /// <summary>
        /// Returns the same List&lt;ITemplateFixture&gt; shape as the fixtures query, so one client
        /// code path can handle both replies.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IFixtureRef Request { get; set; }

        /// <summary>
        /// Fixtures for the current template id.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        List<ITemplateFixture> Response { get; set; }
    }

    /// <summary>
    /// Create a draft of a clause.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryDraft {
        /// <summary>
        /// The response is an untyped object, whereas carrying from a seed returns IDraftSaved.
        /// Whatever JSON arrives binds without a typed draft state.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ITemplateRef Request { get; set; }

        /// <summary>
        /// State after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Layout, pages and thumbnail changes all return untyped object responses; only their request
    /// ref types differ.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryDraftLayout {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IDraftLayoutRef Request { get; set; }

        /// <summary>
        /// State after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryDraftPages {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IDraftPagesRef Request { get; set; }

        /// <summary>
        /// State after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryDraftThumbnail {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IDraftThumbnailRef Request { get; set; }

        /// <summary>
        /// State after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Show open drafts for the builder's instance.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryDrafts {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        ILibraryDraftListing Response { get; set; }
    }

    /// <summary>
    /// Put draft into the editing state.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryDraftsOpen {
        /// <summary>
        /// Null, so clients should treat a missing "response" key as success data of nothing.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ILibraryDraftRef Request { get; set; }

        /// <summary>
        /// Always null.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Open a rejected submission back in draft for editing.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryEditAgain {
        /// <summary>
        /// Takes the same ISubmissionRef as approve, but returns IDraftSaved like carry-from-seed.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ISubmissionRef Request { get; set; }

        /// <summary>
        /// State after all changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IDraftSaved Response { get; set; }
    }

    /// <summary>
    /// Get fixtures accompanying a library proposal.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryFixtures {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ITemplateRef Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        List<ITemplateFixture> Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryGate {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ITemplateRef Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IGateResult Response { get; set; }
    }

    /// <summary>
    /// Takes ILayoutPagesRef, a different type from the IDraftPagesRef used by draft pages. The two
    /// are not interchangeable in this contract.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryLayoutPages {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ILayoutPagesRef Request { get; set; }

        /// <summary>
        /// State after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Write a question on a region, which is allocated or provisionally allocated.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMakeQuestion {
        /// <summary>
        /// Question, part and placeholder writes, region removal, prepare and wording save all
        /// return IPrepareResult. A change to that type alters all six responses.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMakeQuestionRequest Request { get; set; }

        /// <summary>
        /// Results for all allocated and anything provisionally allocated fields.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IPrepareResult Response { get; set; }
    }

    /// <summary>
    /// Write a part on a region, which is allocated or provisionally allocated.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMarkPart {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMarkPartRequest Request { get; set; }

        /// <summary>
        /// Results for all allocated and anything provisionally allocated fields.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IPrepareResult Response { get; set; }
    }

    /// <summary>
    /// Write a content placeholder on a region, which is allocated or provisionally allocated.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMarkPlace {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMarkPlaceRequest Request { get; set; }

        /// <summary>
        /// Results for all allocated and anything provisionally allocated fields.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IPrepareResult Response { get; set; }
    }

    /// <summary>
    /// Match existing library questions in a clause, and make new library questions for unmatched questions.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMatterAnswers {
        /// <summary>
        /// Keys are this clause's technical names and values are library question names. A
        /// Dictionary&lt;string, string&gt; built with the default comparer is ordinal and
        /// case-sensitive, so names differing only in case stay separate entries. A null map omits
        /// the key, while an empty map is written as {}.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMatterAnswersRequest Request { get; set; }

        /// <summary>
        /// Map of technical names in this specific clause to their resulting library question names, regardless of whether the library questions are newly created or already existing.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        Dictionary<string, string> Response { get; set; }
    }

    /// <summary>
    /// Make new draft with new files, in a single migration.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationAddFiles {
        /// <summary>
        /// Add files, add folder, clear, remove and sources refresh all return IMigrationSources,
        /// so that type must suit all five.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationFilesRequest Request { get; set; }

        /// <summary>
        /// New state after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSources Response { get; set; }
    }

    /// <summary>
    /// Make new draft with new directory of files, in a single migration.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationAddFolder {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationFolderRequest Request { get; set; }

        /// <summary>
        /// Data for contents of the specified directory, for ongoing upload work by the Builder.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSources Response { get; set; }
    }

    /// <summary>
    /// Assess a specific migration source.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationAssess {
        /// <summary>
        /// Assess and read-as share IMigrationAssessment as their response.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSourceRef Request { get; set; }

        /// <summary>
        /// New migration state after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationAssessment Response { get; set; }
    }

    /// <summary>
    /// Clear all migrations in the current state.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationClear {
        /// <summary>
        /// Object request; clearing takes no typed input, and the reply is the same
        /// IMigrationSources as the other source operations.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSources Response { get; set; }
    }

    /// <summary>
    /// Compare a suite of clause variants to their library equivalents.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationCompare {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationCompareRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationCompared Response { get; set; }
    }

    /// <summary>
    /// Make a decision on a migration assessing alignment between current resources and library questions.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationDecide {
        /// <summary>
        /// Decide, not-a-question, shared and undo-decision all return IMigrationSharedQuestions,
        /// so a change there reaches all four.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationDecisionChange Request { get; set; }

        /// <summary>
        /// New state after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSharedQuestions Response { get; set; }
    }

    /// <summary>
    /// Email this complete migration encoded as a ZIP file.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationEmail {
        /// <summary>
        /// Takes the same IMigrationEmailRequest as the ZIP save, which returns an untyped object
        /// instead of IMigrationEmail.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationEmailRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationEmail Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryMigrationImport {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationImportRequest Request { get; set; }

        /// <summary>
        /// Data for contents of the migration, for ongoing work by the Builder.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationImported Response { get; set; }
    }

    /// <summary>
    /// Set the same layout across all variants of a specific migration source.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationLayout {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationLayoutRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Collect document macros used by the migration source.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationMacros {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSourceRef Request { get; set; }

        /// <summary>
        /// Migration state macros for the specified source.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationMacros Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryMigrationNotAQuestion {
        /// <summary>
        /// Takes IMigrationNotAQuestion, not the IFieldRef used by the library-level
        /// not-a-question. It returns shared-question state rather than IDraftSaved.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationNotAQuestion Request { get; set; }

        /// <summary>
        /// New state after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSharedQuestions Response { get; set; }
    }

    /// <summary>
    /// Model for rendered progress on the runner, for displaying progress.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationProgress {
        /// <summary>
        /// Object request; no fields for the progress poll are defined by type.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        /// <summary>
        /// Response model from the current runner state.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationProgress Response { get; set; }
    }

    /// <summary>
    /// Compose a full clause from allocated and working places.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationProof {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationProofRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationProof Response { get; set; }
    }

    /// <summary>
    /// Convert the migration as a specific clause file only.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationReadAs {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationReadAs Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationAssessment Response { get; set; }
    }

    /// <summary>
    /// Change a migration assignment in a specific variant of a specific source document, questions or other content aspects.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationRecord {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationRecordChange Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationRecordView Response { get; set; }
    }

    /// <summary>
    /// Remove a new source file from the migration.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationRemove {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationRemoveRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSources Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryMigrationSaveZip {
        /// <summary>
        /// Reuses the email request type, so a change to IMigrationEmailRequest affects both the
        /// email and the ZIP save.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationEmailRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryMigrationShared {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        /// <summary>
        /// New state after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSharedQuestions Response { get; set; }
    }

    /// <summary>
    /// Refresh from current state of specified migration sources.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationSources {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSources Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryMigrationUndo {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationUndo Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationUndone Response { get; set; }
    }

    /// <summary>
    /// Revert a migration decision in a specific variant of a specific source document, questions or other content aspects.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryMigrationUndoDecision {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationDecisionUndo Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMigrationSharedQuestions Response { get; set; }
    }

    /// <summary>
    /// Allocate an area in a template source document to not be a question, ignoring coherence with other source files.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryNotAQuestion {
        /// <summary>
        /// Takes IFieldRef and returns IDraftSaved, unlike the migration variant, which returns
        /// IMigrationSharedQuestions.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IFieldRef Request { get; set; }

        /// <summary>
        /// State after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IDraftSaved Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryOpenInWord {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ITemplateRef Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Open a test app for a clause, making no other changes to the state.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryOpenTest {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        ITestRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        ITestResult Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryPrepare {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IPrepareRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IPrepareResult Response { get; set; }
    }

    /// <summary>
    /// Get a page of lists of proposals for a library, filtered to proposals not yet applied by default, and restricted if a clause id is passed, sorted in reverse chronological order.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryProposals {
        /// <summary>
        /// Object request, so the paging, applied-state filter and optional clause id described
        /// above are not typed in this contract.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IProposalListing Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryProposalsCompare {
        /// <summary>
        /// Uses IProposalVersionRef rather than the IProposalRef taken by decline and draft. Its
        /// response is untyped.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IProposalVersionRef Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Decline a pending proposal to be merged into the library.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryProposalsDecline {
        /// <summary>
        /// Null, so the reply carries no "response" key.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IProposalRef Request { get; set; }

        /// <summary>
        /// Always null.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Start a draft from a proposal, i.e. title, fixtures and wording are all carried over.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryProposalsDraft {
        /// <summary>
        /// Returns IProposalDrafted, not the IDraftSaved returned by the seed and edit-again paths.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IProposalRef Request { get; set; }

        /// <summary>
        /// State after all changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IProposalDrafted Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryPublish {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IPublishRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IPublishResult Response { get; set; }
    }

    /// <summary>
    /// Get all data for a published library version.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryRead {
        /// <summary>
        /// Object request; the choice of published version is not typed here.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        /// <summary>
        /// The complete data model for a library, including all metadata.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        ILibrary Response { get; set; }
    }

    /// <summary>
    /// Reject a pending proposal, which removes the proposal's draft state.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryReject {
        /// <summary>
        /// Takes IRejectRequest rather than the ISubmissionRef used by approve, although both
        /// return ISubmissionResult.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IRejectRequest Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        ISubmissionResult Response { get; set; }
    }

    /// <summary>
    /// Remove an existing region, and perform cascading reshuffle on other regions and positions.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibraryRemoveRegion {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IRegionRef Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IPrepareResult Response { get; set; }
    }

    public interface ICreateLibrarySchemaQueriesLibraryRetire {
        /// <summary>
        /// Null, so the key is dropped when serialized.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IRetireRequest Request { get; set; }

        /// <summary>
        /// Always null.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

    /// <summary>
    /// Update a wording structure, and optionally cascade changes through to all questions.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibrarySaveClauseWording {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IClauseWordingChange Request { get; set; }

        /// <summary>
        /// After-change and provisional regen state.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IPrepareResult Response { get; set; }
    }

    /// <summary>
    /// Update a draft of a clause.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesLibrarySaveDraft {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IDraftChange Request { get; set; }

        /// <summary>
        /// State after changes and refreshes.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IDraftSaved Response { get; set; }
    }

}
