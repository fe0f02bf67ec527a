/*
 * Declares the fixed string names used on the library pipe, sorted by kind into request-response
 * queries, one-way events and shell commands, each a public const in a nested static class. The
 * outer class declares no members of its own, so callers reach every name through its nested
 * class, as in CreateLibraryTransport.Queries.LibraryRead. Because each name is a const, its value
 * is copied into any assembly that reads it when that assembly is compiled, so a changed value
 * reaches a caller only once that caller is rebuilt. Nothing here checks, splits or parses a name.
 */
namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The fixed names of the library pipe's request-response messages and one-way events. Kept as
/// plain constants (rather than an enum) so a new operation is one line and nothing else has to
/// change.
/// </summary>
public class CreateLibraryTransport
{
  /// <summary>
  /// The request-response message names, for the library and the firm workspaces alike.
  /// </summary>
  public static class Queries
  {
    /// <summary>
    /// Each value is a lower-case area prefix, a dot, then a camelCase operation name; a few add a
    /// middle segment, as in library.clauseBank.read or library.migration.import, and the dotted
    /// form is the only grouping the values carry.
    /// </summary>
    public const string LibraryRead = "library.read";
    public const string LibrarySelect = "library.select";
    /// <summary>
    /// The part after the dot keeps its inner capitals, so library.setUpIdentity and
    /// library.setupidentity are different strings under an ordinal comparison.
    /// </summary>
    public const string LibrarySetUpIdentity = "library.setUpIdentity";
    public const string LibraryVersion = "library.version";
    public const string LibraryVersionLayout = "library.versionLayout";
    public const string LibraryVersionChanges = "library.versionChanges";
    public const string LibraryThumbnail = "library.thumbnail";
    public const string LibraryDraftThumbnail = "library.draftThumbnail";
    public const string LibraryDraftPages = "library.draftPages";
    public const string LibraryDraftLayout = "library.draftLayout";
    public const string LibraryLayoutPages = "library.layoutPages";
    public const string LibraryPrepare = "library.prepare";
    public const string LibraryRemoveRegion = "library.removeRegion";
    public const string LibraryMakeQuestion = "library.makeQuestion";
    public const string LibraryClauseWording = "library.clauseWording";
    public const string LibrarySaveClauseWording = "library.saveClauseWording";
    public const string LibraryOpenInWord = "library.openInWord";
    public const string LibraryWordTemplate = "library.wordTemplate";
    public const string LibraryWordStyles = "library.wordStyles";
    public const string LibrarySlotContexts = "library.slotContexts";
    /// <summary>
    /// library.draft, library.drafts and library.drafts.open are three distinct values, and a
    /// prefix match on library.draft would also take in library.draftThumbnail, library.draftPages
    /// and library.draftLayout.
    /// </summary>
    public const string LibraryDraft = "library.draft";
    public const string LibrarySaveDraft = "library.saveDraft";
    public const string LibraryNotAQuestion = "library.notAQuestion";
    public const string LibraryStartDraft = "library.startDraft";
    public const string LibraryTest = "library.test";
    public const string LibraryOpenTest = "library.openTest";
    public const string LibraryTestLayout = "library.testLayout";
    public const string LibraryMigrationLayout = "library.migrationLayout";
    public const string LibraryMarkPlace = "library.markPlace";
    public const string LibraryUnmarkPlace = "library.unmarkPlace";
    public const string LibraryMarkPart = "library.markPart";
    public const string LibraryUnmarkPart = "library.unmarkPart";
    public const string LibraryUndoPageEdit = "library.undoPageEdit";
    public const string LibraryMatterAnswers = "library.matterAnswers";
    /// <summary>
    /// The matters prefix begins here but stays in Queries beside the library names, so the nested
    /// class a name sits in, not its prefix, marks it as a request that expects an answer.
    /// </summary>
    public const string MattersSearch = "matters.search";
    public const string MattersLive = "matters.live";
    public const string MattersRemember = "matters.remember";
    public const string LibraryPublish = "library.publish";
    public const string LibraryRetire = "library.retire";
    public const string LibrarySubmit = "library.submit";
    public const string LibrarySubmissionChanges = "library.submissionChanges";
    public const string LibrarySubmissionThumbnail = "library.submissionThumbnail";
    public const string LibraryApprove = "library.approve";
    public const string LibraryReject = "library.reject";
    public const string LibraryWithdraw = "library.withdraw";
    public const string LibraryEditAgain = "library.editAgain";
    public const string LibrarySeeds = "library.seeds";
    public const string LibraryAddSeeds = "library.addSeeds";
    public const string LibraryUpdateFromSeed = "library.updateFromSeed";
    public const string LibraryCarryFromSeed = "library.carryFromSeed";
    public const string LibrarySeedChanges = "library.seedChanges";
    public const string LibraryClauses = "library.clauses";
    public const string LibraryClauseBankRead = "library.clauseBank.read";
    public const string LibraryClauseBankImport = "library.clauseBank.import";
    public const string LibraryProposals = "library.proposals";
    public const string LibraryProposalsDraft = "library.proposals.draft";
    public const string LibraryProposalsDecline = "library.proposals.decline";
    public const string LibraryProposalsCompare = "library.proposals.compare";
    public const string LibraryDrafts = "library.drafts";
    public const string LibraryDraftsOpen = "library.drafts.open";
    public const string LibraryDeleteDraft = "library.deleteDraft";
    /// <summary>
    /// The migration operations share the three-part library.migration prefix;
    /// library.migrationLayout above has no second dot, so it does not match that prefix.
    /// </summary>
    public const string LibraryMigrationAddFolder = "library.migration.addFolder";
    public const string LibraryMigrationAddFiles = "library.migration.addFiles";
    public const string LibraryMigrationSources = "library.migration.sources";
    public const string LibraryMigrationClear = "library.migration.clear";
    public const string LibraryMigrationRemove = "library.migration.remove";
    public const string LibraryMigrationAssess = "library.migration.assess";
    public const string LibraryMigrationReadAs = "library.migration.readAs";
    public const string LibraryMigrationMacros = "library.migration.macros";
    public const string LibraryMigrationProof = "library.migration.proof";
    public const string LibraryMigrationCompare = "library.migration.compare";
    public const string LibraryMigrationImport = "library.migration.import";
    public const string LibraryMigrationProgress = "library.migration.progress";
    public const string LibraryMigrationEmail = "library.migration.email";
    public const string LibraryMigrationSaveZip = "library.migration.saveZip";
    public const string LibraryMigrationRecord = "library.migration.record";
    public const string LibraryMigrationShared = "library.migration.shared";
    public const string LibraryMigrationDecide = "library.migration.decide";
    public const string LibraryMigrationUndoDecision = "library.migration.undoDecision";
    /// <summary>
    /// This value differs from library.notAQuestion only by the migration segment, so the two name
    /// separate operations.
    /// </summary>
    public const string LibraryMigrationNotAQuestion = "library.migration.notAQuestion";
    public const string LibraryMigrationUndo = "library.migration.undo";
    public const string LibraryFixtures = "library.fixtures";
    public const string LibrarySaveFixture = "library.saveFixture";
    public const string LibraryDeleteFixture = "library.deleteFixture";
    public const string LibraryGate = "library.gate";
    /// <summary>
    /// Most names from here use the firm prefix; constants are reached by identifier, so their
    /// order in the class carries no meaning, as library.clauseInTemplate placed among them shows.
    /// </summary>
    public const string FirmRead = "firm.read";
    public const string FirmCheck = "firm.check";
    public const string FirmPublish = "firm.publish";
    public const string FirmCatalogue = "firm.catalogue";
    public const string FirmDiscover = "firm.discover";
    public const string FirmDocIdPreview = "firm.docIdPreview";
    public const string LibraryClauseInTemplate = "library.clauseInTemplate";
    public const string FirmHouseStylePreview = "firm.houseStylePreview";
    public const string FirmCheckAttachTemplate = "firm.checkAttachTemplate";
    public const string FirmPreview = "firm.preview";
    public const string FirmPreviewSearch = "firm.previewSearch";
    public const string FirmSignIn = "firm.signIn";
    public const string FirmMyOrganisation = "firm.myOrganisation";
    public const string FirmRollBack = "firm.rollBack";
    /// <summary>
    /// firm.version and library.version share the final word but are distinct values.
    /// </summary>
    public const string FirmVersion = "firm.version";
    /// <summary>
    /// log.export is the only name under the log prefix.
    /// </summary>
    public const string LogExport = "log.export";
  }

  /// <summary>
  /// One-way events -- a message either side announces with no answer expected.
  /// </summary>
  public static class EventNames
  {
    /// <summary>
    /// An event gets no reply, which is why it sits apart from Queries; its library prefix matches
    /// the query names, so within this class only the nested class tells the two kinds apart.
    /// </summary>
    public const string LibraryChanged = "library.changed";
  }

  /// <summary>
  /// Messages the shell sends that are neither requests nor events it waits on.
  /// </summary>
  public static class Commands
  {
    /// <summary>
    /// app.ready is the only command listed, and its app prefix appears in neither Queries nor
    /// EventNames.
    /// </summary>
    public const string AppReady = "app.ready";
  }
}
