/*
 * Describes a JSON document through Json.NET attributes on interfaces. The root interface maps
 * dotted query keys such as "firm.check" or "library.migration.import" to one property each. Each
 * property's type is a small interface pairing a "request" member with a "response" member. Those
 * members are typed by another contract interface, or by plain object where no shape is fixed.
 * There is no behaviour or shared state: what a serializer does with these types comes from the
 * JsonProperty names and the null-handling setting on each member. Json.NET cannot create an
 * interface instance by itself, so reading JSON into these types needs concrete implementing
 * classes or a converter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Lornetec.HttpListener.Create.Transport
{
    /// <summary>
    /// Root of the schema, with one property per query key, so a single JSON object can carry any
    /// subset of queries at once, for example {"firm.check": {...}, "library.read": {...}}. Every
    /// property here uses NullValueHandling.Ignore. When writing, a query left null is left out
    /// entirely instead of appearing as "key": null. When reading, a JSON null for a key is
    /// skipped, so the property keeps whatever value it already had.
    /// </summary>
    public interface ICreateLibrarySchemaQueries
    {
        /// <summary>
        /// The attribute string is used literally as one JSON property name, so the dot creates no
        /// nesting. The wire form is {"firm.catalogue": {...}}, not {"firm": {"catalogue": {...}}},
        /// and a reader that expects nested objects will not find it.
        /// </summary>
        [JsonProperty("firm.catalogue",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmCatalogue FirmCatalogue { get; set; }
        
        [JsonProperty("firm.check",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmCheck FirmCheck { get; set; }
        
        /// <summary>
        /// The C# name is the key with its dots removed and each segment capitalised, while the
        /// JSON key keeps its own camel-case spelling. Renaming the C# property leaves the wire
        /// format unchanged, but editing the attribute string changes the key that producers and
        /// consumers must agree on.
        /// </summary>
        [JsonProperty("firm.checkAttachTemplate",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmCheckAttachTemplate FirmCheckAttachTemplate { get; set; }
        
        [JsonProperty("firm.discover",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmDiscover FirmDiscover { get; set; }
        
        /// <summary>
        /// Keys whose interface leaves the response as object, as this one does, give no typed
        /// reply. On reading, the value comes back as raw JSON tokens that the caller must inspect.
        /// </summary>
        [JsonProperty("firm.docIdPreview",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmDocIdPreview FirmDocIdPreview { get; set; }
        
        [JsonProperty("firm.houseStylePreview",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmHouseStylePreview FirmHouseStylePreview { get; set; }
        
        [JsonProperty("firm.myOrganisation",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmMyOrganisation FirmMyOrganisation { get; set; }
        
        /// <summary>
        /// The request type for this key is the same one "firm.discover" takes, so code building a
        /// request can serve either query. Only the response contract tells them apart.
        /// </summary>
        [JsonProperty("firm.preview",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmPreview FirmPreview { get; set; }
        
        [JsonProperty("firm.previewSearch",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmPreviewSearch FirmPreviewSearch { get; set; }
        
        [JsonProperty("firm.publish",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmPublish FirmPublish { get; set; }
        
        [JsonProperty("firm.read",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmRead FirmRead { get; set; }
        
        [JsonProperty("firm.rollBack",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmRollBack FirmRollBack { get; set; }
        
        [JsonProperty("firm.signIn",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmSignIn FirmSignIn { get; set; }
        
        [JsonProperty("firm.version",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesFirmVersion FirmVersion { get; set; }
        
        /// <summary>
        /// From here on the keys carry the "library." prefix. They remain separate flat properties
        /// on the root object, not members of some nested library object, so each one is present or
        /// absent on its own.
        /// </summary>
        [JsonProperty("library.addSeeds",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryAddSeeds LibraryAddSeeds { get; set; }
        
        [JsonProperty("library.approve",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryApprove LibraryApprove { get; set; }
        
        [JsonProperty("library.carryFromSeed",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryCarryFromSeed LibraryCarryFromSeed { get; set; }
        
        /// <summary>
        /// Two dots still make a single flat key: {"library.clauseBank.import": {...}}. It sits
        /// next to "library.clauseBank.read" only because of sort order. Nothing in code groups the
        /// two, and setting one has no effect on the other.
        /// </summary>
        [JsonProperty("library.clauseBank.import",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryClauseBankImport LibraryClauseBankImport { get; set; }
        
        [JsonProperty("library.clauseBank.read",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryClauseBankRead LibraryClauseBankRead { get; set; }
        
        [JsonProperty("library.clauseInTemplate",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryClauseInTemplate LibraryClauseInTemplate { get; set; }
        
        [JsonProperty("library.clauses",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryClauses LibraryClauses { get; set; }
        
        /// <summary>
        /// This key follows "library.clauses" because the keys are sorted ignoring case ('s' comes
        /// before 'w'). In strict ordinal order the capital W would sort first. New entries should
        /// follow the same case-insensitive order. Json.NET matches properties by name, so the
        /// order does not affect reading JSON.
        /// </summary>
        [JsonProperty("library.clauseWording",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryClauseWording LibraryClauseWording { get; set; }
        
        [JsonProperty("library.deleteDraft",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryDeleteDraft LibraryDeleteDraft { get; set; }
        
        [JsonProperty("library.deleteFixture",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryDeleteFixture LibraryDeleteFixture { get; set; }
        
        [JsonProperty("library.draft",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryDraft LibraryDraft { get; set; }
        
        [JsonProperty("library.draftLayout",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryDraftLayout LibraryDraftLayout { get; set; }
        
        [JsonProperty("library.draftPages",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryDraftPages LibraryDraftPages { get; set; }
        
        [JsonProperty("library.drafts",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryDrafts LibraryDrafts { get; set; }
        
        /// <summary>
        /// "library.drafts" and "library.drafts.open" are unrelated root properties in JSON. Either
        /// may be null, and therefore omitted, independently of the other.
        /// </summary>
        [JsonProperty("library.drafts.open",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryDraftsOpen LibraryDraftsOpen { get; set; }
        
        [JsonProperty("library.draftThumbnail",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryDraftThumbnail LibraryDraftThumbnail { get; set; }
        
        [JsonProperty("library.editAgain",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryEditAgain LibraryEditAgain { get; set; }
        
        [JsonProperty("library.fixtures",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryFixtures LibraryFixtures { get; set; }
        
        [JsonProperty("library.gate",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryGate LibraryGate { get; set; }
        
        [JsonProperty("library.layoutPages",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryLayoutPages LibraryLayoutPages { get; set; }
        
        [JsonProperty("library.makeQuestion",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMakeQuestion LibraryMakeQuestion { get; set; }
        
        [JsonProperty("library.markPart",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMarkPart LibraryMarkPart { get; set; }
        
        [JsonProperty("library.markPlace",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMarkPlace LibraryMarkPlace { get; set; }
        
        [JsonProperty("library.matterAnswers",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMatterAnswers LibraryMatterAnswers { get; set; }
        
        [JsonProperty("library.migration.addFiles",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationAddFiles LibraryMigrationAddFiles { get; set; }
        
        [JsonProperty("library.migration.addFolder",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationAddFolder LibraryMigrationAddFolder { get; set; }
        
        [JsonProperty("library.migration.assess",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationAssess LibraryMigrationAssess { get; set; }
        
        [JsonProperty("library.migration.clear",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationClear LibraryMigrationClear { get; set; }
        
        [JsonProperty("library.migration.compare",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationCompare LibraryMigrationCompare { get; set; }
        
        [JsonProperty("library.migration.decide",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationDecide LibraryMigrationDecide { get; set; }
        
        [JsonProperty("library.migration.email",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationEmail LibraryMigrationEmail { get; set; }
        
        [JsonProperty("library.migration.import",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationImport LibraryMigrationImport { get; set; }
        
        [JsonProperty("library.migration.macros",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationMacros LibraryMigrationMacros { get; set; }
        
        [JsonProperty("library.migration.notAQuestion",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationNotAQuestion LibraryMigrationNotAQuestion { get; set; }
        
        [JsonProperty("library.migration.progress",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationProgress LibraryMigrationProgress { get; set; }
        
        [JsonProperty("library.migration.proof",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationProof LibraryMigrationProof { get; set; }
        
        [JsonProperty("library.migration.readAs",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationReadAs LibraryMigrationReadAs { get; set; }
        
        [JsonProperty("library.migration.record",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationRecord LibraryMigrationRecord { get; set; }
        
        [JsonProperty("library.migration.remove",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationRemove LibraryMigrationRemove { get; set; }
        
        [JsonProperty("library.migration.saveZip",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationSaveZip LibraryMigrationSaveZip { get; set; }
        
        [JsonProperty("library.migration.shared",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationShared LibraryMigrationShared { get; set; }
        
        [JsonProperty("library.migration.sources",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationSources LibraryMigrationSources { get; set; }
        
        [JsonProperty("library.migration.undo",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationUndo LibraryMigrationUndo { get; set; }
        
        [JsonProperty("library.migration.undoDecision",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationUndoDecision LibraryMigrationUndoDecision { get; set; }
        
        /// <summary>
        /// This key sorts after every "library.migration." key because '.' comes before any letter
        /// when keys are compared. Ignoring case, "migration." is less than "migrationl", so the
        /// whole dotted group comes first even though this key has no dot after "migration".
        /// </summary>
        [JsonProperty("library.migrationLayout",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryMigrationLayout LibraryMigrationLayout { get; set; }
        
        [JsonProperty("library.notAQuestion",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryNotAQuestion LibraryNotAQuestion { get; set; }
        
        [JsonProperty("library.openInWord",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryOpenInWord LibraryOpenInWord { get; set; }
        
        [JsonProperty("library.openTest",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryOpenTest LibraryOpenTest { get; set; }
        
        [JsonProperty("library.prepare",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryPrepare LibraryPrepare { get; set; }
        
        [JsonProperty("library.proposals",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryProposals LibraryProposals { get; set; }
        
        /// <summary>
        /// The three "library.proposals." keys are siblings of "library.proposals" at the root.
        /// They are not children of its request or response, and each has its own request and
        /// response pair.
        /// </summary>
        [JsonProperty("library.proposals.compare",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryProposalsCompare LibraryProposalsCompare { get; set; }
        
        [JsonProperty("library.proposals.decline",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryProposalsDecline LibraryProposalsDecline { get; set; }
        
        [JsonProperty("library.proposals.draft",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryProposalsDraft LibraryProposalsDraft { get; set; }
        
        [JsonProperty("library.publish",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryPublish LibraryPublish { get; set; }
        
        [JsonProperty("library.read",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryRead LibraryRead { get; set; }
        
        [JsonProperty("library.reject",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryReject LibraryReject { get; set; }
        
        [JsonProperty("library.removeRegion",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryRemoveRegion LibraryRemoveRegion { get; set; }
        
        [JsonProperty("library.retire",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryRetire LibraryRetire { get; set; }
        
        [JsonProperty("library.saveClauseWording",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySaveClauseWording LibrarySaveClauseWording { get; set; }
        
        [JsonProperty("library.saveDraft",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySaveDraft LibrarySaveDraft { get; set; }
        
        [JsonProperty("library.saveFixture",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySaveFixture LibrarySaveFixture { get; set; }
        
        [JsonProperty("library.seedChanges",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySeedChanges LibrarySeedChanges { get; set; }
        
        [JsonProperty("library.seeds",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySeeds LibrarySeeds { get; set; }
        
        [JsonProperty("library.select",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySelect LibrarySelect { get; set; }
        
        [JsonProperty("library.setUpIdentity",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySetUpIdentity LibrarySetUpIdentity { get; set; }
        
        [JsonProperty("library.slotContexts",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySlotContexts LibrarySlotContexts { get; set; }
        
        [JsonProperty("library.startDraft",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryStartDraft LibraryStartDraft { get; set; }
        
        [JsonProperty("library.submissionChanges",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySubmissionChanges LibrarySubmissionChanges { get; set; }
        
        [JsonProperty("library.submissionThumbnail",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySubmissionThumbnail LibrarySubmissionThumbnail { get; set; }
        
        [JsonProperty("library.submit",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibrarySubmit LibrarySubmit { get; set; }
        
        [JsonProperty("library.test",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryTest LibraryTest { get; set; }
        
        [JsonProperty("library.testLayout",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryTestLayout LibraryTestLayout { get; set; }
        
        [JsonProperty("library.thumbnail",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryThumbnail LibraryThumbnail { get; set; }
        
        [JsonProperty("library.undoPageEdit",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryUndoPageEdit LibraryUndoPageEdit { get; set; }
        
        [JsonProperty("library.unmarkPart",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryUnmarkPart LibraryUnmarkPart { get; set; }
        
        [JsonProperty("library.unmarkPlace",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryUnmarkPlace LibraryUnmarkPlace { get; set; }
        
        [JsonProperty("library.updateFromSeed",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryUpdateFromSeed LibraryUpdateFromSeed { get; set; }
        
        [JsonProperty("library.version",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryVersion LibraryVersion { get; set; }
        
        [JsonProperty("library.versionChanges",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryVersionChanges LibraryVersionChanges { get; set; }
        
        [JsonProperty("library.versionLayout",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryVersionLayout LibraryVersionLayout { get; set; }
        
        [JsonProperty("library.withdraw",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryWithdraw LibraryWithdraw { get; set; }
        
        [JsonProperty("library.wordStyles",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryWordStyles LibraryWordStyles { get; set; }
        
        [JsonProperty("library.wordTemplate",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLibraryWordTemplate LibraryWordTemplate { get; set; }
        
        /// <summary>
        /// The "log." and "matters." keys sort after all "library." keys and close the root. Like
        /// every entry above, each is written only when its property is non-null.
        /// </summary>
        [JsonProperty("log.export",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesLogExport LogExport { get; set; }
        
        [JsonProperty("matters.live",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesMattersLive MattersLive { get; set; }
        
        [JsonProperty("matters.remember",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesMattersRemember MattersRemember { get; set; }
        
        [JsonProperty("matters.search",  NullValueHandling = NullValueHandling.Ignore)]
        ICreateLibrarySchemaQueriesMattersSearch MattersSearch { get; set; }

    }

    /// <summary>
    /// Request and response wrapper for "firm.catalogue". It serialises as {"request": ...,
    /// "response": ...}. Because of the Ignore setting either half may be absent: a value holding
    /// only a response writes just {"response": {...}}.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmCatalogue
    {
        /// <summary>
        /// Typed as object, so Json.NET accepts any JSON value here. On reading it stores a
        /// JObject, a JArray or a primitive rather than a typed request. When writing, it emits
        /// whatever runtime value was assigned.
        /// </summary>
        [JsonProperty("request",  NullValueHandling = NullValueHandling.Ignore)]
        object Request { get; set; }
        
        /// <summary>
        /// Only the response has a fixed contract for this query. Reading it into IFirmCatalogue
        /// needs a concrete type supplied through a converter or contract resolver, since the
        /// member is declared as an interface.
        /// </summary>
        [JsonProperty("response",  NullValueHandling = NullValueHandling.Ignore)]
        IFirmCatalogue Response { get; set; }

    }

    public interface ICreateLibrarySchemaQueriesFirmCheck
    {
        /// <summary>
        /// When writing, Json.NET serialises the runtime class of the value assigned here, not just
        /// the IFirmSettings members. Extra public properties on that class therefore also appear
        /// in the request JSON.
        /// </summary>
        [JsonProperty("request",  NullValueHandling = NullValueHandling.Ignore)]
        IFirmSettings Request { get; set; }
        
        /// <summary>
        /// A typed response means a reader of "firm.check" can rely on the IFirmSettingsCheck
        /// shape, provided a concrete type for it is available when deserialising.
        /// </summary>
        [JsonProperty("response",  NullValueHandling = NullValueHandling.Ignore)]
        IFirmSettingsCheck Response { get; set; }

    }

    public interface ICreateLibrarySchemaQueriesFirmCheckAttachTemplate
    {
        [JsonProperty("request",  NullValueHandling = NullValueHandling.Ignore)]
        ICheckAttachTemplateRequest Request { get; set; }
        
        /// <summary>
        /// The reply for "firm.checkAttachTemplate" is untyped. Any JSON shape is accepted, and on
        /// reading it arrives as raw JSON tokens that callers must inspect themselves.
        /// </summary>
        [JsonProperty("response",  NullValueHandling = NullValueHandling.Ignore)]
        object Response { get; set; }

    }

    /// <summary>
    /// "firm.discover" and "firm.preview" (declared below) both take an IFirmMatterSource request,
    /// so one request value can be sent to either query. They differ only in the response contract:
    /// IMatterSourceFields here, IMatterSourcePreview there.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmDiscover
    {
        [JsonProperty("request",  NullValueHandling = NullValueHandling.Ignore)]
        IFirmMatterSource Request { get; set; }
        
        [JsonProperty("response",  NullValueHandling = NullValueHandling.Ignore)]
        IMatterSourceFields Response { get; set; }

    }

    public interface ICreateLibrarySchemaQueriesFirmDocIdPreview
    {
        /// <summary>
        /// Typed request, untyped response: the same split as "firm.checkAttachTemplate" and
        /// "firm.houseStylePreview".
        /// </summary>
        [JsonProperty("request",  NullValueHandling = NullValueHandling.Ignore)]
        IDocIdPreviewRequest Request { get; set; }
        
        [JsonProperty("response",  NullValueHandling = NullValueHandling.Ignore)]
        object Response { get; set; }

    }

    /// <summary>
    /// Like "firm.docIdPreview", only the request is bound to a contract. The response member
    /// accepts any JSON value.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmHouseStylePreview
    {
        [JsonProperty("request",  NullValueHandling = NullValueHandling.Ignore)]
        IHouseStylePreviewRequest Request { get; set; }
        
        [JsonProperty("response",  NullValueHandling = NullValueHandling.Ignore)]
        object Response { get; set; }

    }

    /// <summary>
    /// Both halves are object, so this schema imposes no shape on either direction. With null
    /// handling set to Ignore, a wrapper with neither member set serialises as {}.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmMyOrganisation
    {
        [JsonProperty("request",  NullValueHandling = NullValueHandling.Ignore)]
        object Request { get; set; }
        
        [JsonProperty("response",  NullValueHandling = NullValueHandling.Ignore)]
        object Response { get; set; }

    }

    public interface ICreateLibrarySchemaQueriesFirmPreview
    {
        /// <summary>
        /// Same request contract as "firm.discover". Changing IFirmMatterSource changes what both
        /// queries accept at once.
        /// </summary>
        [JsonProperty("request",  NullValueHandling = NullValueHandling.Ignore)]
        IFirmMatterSource Request { get; set; }
        
        /// <summary>
        /// The response differs from "firm.discover": IMatterSourcePreview instead of
        /// IMatterSourceFields. Code that handles both replies must branch on which key it read,
        /// not on the request it sent.
        /// </summary>
        [JsonProperty("response",  NullValueHandling = NullValueHandling.Ignore)]
        IMatterSourcePreview Response { get; set; }

    }

}
