/*
 * Defines the fixed schema for telemetry: every event name, the switch that gates it, whether it
 * comes from the pane, and the properties it may carry. Each property has a kind, and Choice
 * properties also carry a closed list of allowed strings. ByName is built once, when the class is
 * first touched, from specs made by the Usage, Choice, Count and Flag helpers, or built directly
 * for the Errors switch. Static field initialisers run in textual order, so every vocabulary and
 * shared property that ByName reads must sit above it, or it would still be null when ByName is
 * built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Telemetry;

public static class TelemetryCatalogue
{
    /// <summary>
    /// Four properties kept outside any one event's list. Here "version" has the Version kind,
    /// while Template.Published and FirmSettings.Published each declare their own Count property
    /// also named "version", so the same name carries a different kind depending on which list it
    /// comes from.
    /// </summary>
    public static readonly IReadOnlyList<TelemetryProperty> Common =
    [
        Choice("channel", "alpha", "beta", "live", "dev"),
        new TelemetryProperty("version", TelemetryKind.Version, null),
        Choice("surface", "desktop", "pane"),
        new TelemetryProperty("connections", TelemetryKind.Count, null)
    ];

    /// <summary>
    /// Two bare names with no kind or allowed values attached, unlike the TelemetryProperty entries
    /// in Common.
    /// </summary>
    public static readonly IReadOnlyList<string> CommonIds = ["firm", "session"];

    // -- vocabulary ----------------------------------------------------------

    private static readonly string[] Places =
        { "templateFolder", "matterFolder", "oneDrive", "demo", "folder", "inPlace" };

    /// <summary>
    /// Allowed values for the "reason" of SignIn.Failed only. Document.FileFailed draws its reason
    /// from the wider Reasons list, so the two lists share "network", "other" and "cancelled" but
    /// are kept as separate choices.
    /// </summary>
    private static readonly string[] SignInReasons =
        { "cancelled", "consentRequired", "wrongTenant", "personalAccount", "network", "other" };

    /// <summary>
    /// Reasons for Document.FileFailed. Its "place" comes from Places, which Document.Filed also
    /// uses, so a success and a failure at the same place report the same place value.
    /// </summary>
    private static readonly string[] Reasons =
    {
        "notFound", "denied", "conflict", "tooLarge", "network", "signedOut",
        "invalid", "other", "ndOfficeMissing", "cancelled", "noDocumentId",
        "unconfirmed", "wrongRegion", "profileNeeded"
    };

    /// <summary>
    /// Names for the "setting" choice of Setting.Changed. Its companion "value" choice is a
    /// separate flat list, so the schema accepts any listed setting with any listed value, for
    /// instance "filing" with "folder".
    /// </summary>
    private static readonly string[] Settings =
    {
        "templateLibrary", "filing", "matterList.site", "matterList.list",
        "microsoft365.tenant", "directory.source", "directory.server",
        "directory.searchBase", "directory.admissionAttribute", "culture",
        "errorReports", "usageStatistics", "documentAnswers",
        "startWithWindows", "documentsFolder"
    };

    /// <summary>
    /// One instance shared by many specs, so every event that reports a template uses the same name
    /// and the Pseudonym kind. It must stay above ByName: moved below, ByName would be built while
    /// it is still null.
    /// </summary>
    private static readonly TelemetryProperty Template =
        new("template", TelemetryKind.Pseudonym, null);

    /// <summary>
    /// Shared in the same way, by SignIn.Done, SignIn.Failed and Document.Filed.
    /// </summary>
    private static readonly TelemetryProperty Connection =
        new("connection", TelemetryKind.Pseudonym, null);

    /// <summary>
    /// The common duration property. Events that time more than one thing add their own names
    /// beside it, such as hostMs on App.Started or bootMs and waitMs on Pane.Opened.
    /// </summary>
    private static readonly TelemetryProperty Ms =
        new("ms", TelemetryKind.Duration, null);

    // -- catalogue -----------------------------------------------------------

    public static class Events
    {
        /// <summary>
        /// Each constant is both the event name callers pass and the key of its spec in ByName,
        /// which compares ordinally, so case and spelling must match exactly.
        /// </summary>
        public const string AppStarted = "App.Started";
        public const string SignInDone = "SignIn.Done";
        public const string SignInFailed = "SignIn.Failed";
        public const string SyncDone = "Sync.Done";
        public const string ImanageLibraries = "Imanage.Libraries";
        public const string SettingChanged = "Setting.Changed";

        public const string PaneOpened = "Pane.Opened";
        public const string PaneAppLost = "Pane.AppLost";
        public const string PaneFrozen = "Pane.Frozen";

        public const string TemplateChosen = "Template.Chosen";
        public const string FormDone = "Form.Done";
        public const string FormAbandoned = "Form.Abandoned";
        public const string FormRefused = "Form.Refused";

        public const string DocumentMade = "Document.Made";
        public const string DocumentFiled = "Document.Filed";
        public const string DocumentFileFailed = "Document.FileFailed";
        public const string RefillOffered = "Refill.Offered";
        public const string RefillDone = "Refill.Done";
        public const string DocumentRecovered = "Document.Recovered";

        public const string ClausePlaced = "Clause.Placed";
        public const string ClausesChecked = "Clauses.Checked";

        public const string ParagraphsMatched = "Paragraphs.Matched";

        public const string DocIdStamped = "DocId.Stamped";
        public const string DraftingNotesRemoved = "DraftingNotes.Removed";
        public const string PrefillUsed = "Prefill.Used";

        /// <summary>
        /// The member name and the string differ: "Imanage.NewFromTemplate" is the value that is
        /// stored and matched.
        /// </summary>
        public const string ImanageStart = "Imanage.NewFromTemplate";

        // Publishing
        public const string TemplatePrepared = "Template.Prepared";
        public const string TemplateTested = "Template.Tested";
        public const string TemplatePublished = "Template.Published";
        public const string TemplateRetired = "Template.Retired";
        /// <summary>
        /// Submitted and Reviewed take the same kind and action choices (template or clause,
        /// publish or retire); Reviewed adds an outcome of approved, rejected or withdrawn.
        /// </summary>
        public const string TemplateSubmitted = "Template.Submitted";
        public const string TemplateReviewed = "Template.Reviewed";

        public const string TemplateGated = "Template.Gated";

        public const string FirmSettingsPublished = "FirmSettings.Published";

        public const string ClauseBankRead = "ClauseBank.Read";

        /// <summary>What the reader chose of them, and what the drafting came back with.</summary>
        public const string ClauseBankImported = "ClauseBank.Imported";

        public const string ProposalSent = "Proposal.Sent";

        public const string ProposalDecided = "Proposal.Decided";
        public const string MigrationAssessed = "Migration.Assessed";
        public const string MigrationImported = "Migration.Imported";

        /// <summary>
        /// TelemetryErrors.Describe builds this event, and its nine property names match the Error
        /// spec below one for one. Describe passes its area argument straight through, while the
        /// spec lists five allowed areas. Any value Describe leaves null, such as inner or frames
        /// when empty, is dropped by TelemetryEvent.Of rather than sent.
        /// </summary>
        public const string Error = "Error";

        /// <summary>
        /// Its op and code choices are taken by ToArray from RefusalTelemetry.Ops and
        /// CreateErrorCodes.All at the moment ByName is built.
        /// </summary>
        public const string OpFailed = "Op.Failed";

        /// <summary>A message that does not parse against its contract.</summary>
        public const string ContractMismatch = "Contract.Mismatch";

        /// <summary>The pane has stopped reaching the background app.</summary>
        public const string IpcUnavailable = "Ipc.Unavailable";
        /// <summary>
        /// Both Ipc events use the Errors switch and pass false for the from-pane flag, unlike
        /// Contract.Mismatch, which also uses Errors but passes true.
        /// </summary>
        public const string IpcRecovered = "Ipc.Recovered";
    }

    /// <summary>
    /// Built from an array by ToDictionary with an ordinal comparer. A repeated event name makes
    /// ToDictionary throw, which surfaces as a type initialisation failure the first time
    /// TelemetryCatalogue is touched, so every name must appear once. The bool after each name is
    /// the from-pane flag: Pane.Opened passes true and App.Started false. Every Usage entry gets
    /// the Usage switch, and the five entries built with new use Errors.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, TelemetryEventSpec> ByName =
        new TelemetryEventSpec[]
        {
            Usage(Events.AppStarted, false,
                Ms,
                new("hostMs", TelemetryKind.Duration, null),
                Flag("firstRun"),
                new("updatedFrom", TelemetryKind.Version, null),
                Flag("startWithWindows"),
                Count("policyLocks"),
                Flag("firmSettings"),
                Flag("updateWaiting"),
                Flag("uncleanExit")),

            Usage(Events.SignInDone, false, Connection, Flag("interactive"), Ms),
            Usage(Events.SignInFailed, false, Connection, Choice("reason", SignInReasons)),
            Usage(Events.ImanageLibraries, false, Count("libraries"), Flag("configuredSeen"),
                  new("customer", TelemetryKind.Pseudonym, null)),

            Usage(Events.SyncDone, false,
                  Choice("trigger", "start", "timer", "manual"),
                  Flag("signedIn"),
                  Count("sources"), Count("failed"), Count("needSignIn"),
                  Ms,
                  new("failedSystem", TelemetryKind.Code, null),
                  new("failedOp", TelemetryKind.Code, null),
                  new("failedCode", TelemetryKind.Code, null)),

            Usage(Events.SettingChanged, false,
                Choice("setting", Settings),
                Choice("value", "on", "off", "microsoft365", "demo", "folder", "entra", "activeDirectory",
                       "all", "printed", "none")),

            Usage(Events.PaneOpened, true,
                Choice("host", "wordDesktop", "wordWeb", "wordMac", "other"),
                new("paneVersion", TelemetryKind.Version, null),
                new("officeBuild", TelemetryKind.Version, null),
                Ms,
                Flag("updateReady"),
                new("bootMs", TelemetryKind.Duration, null),
                new("waitMs", TelemetryKind.Duration, null),
                Flag("appWasDown")),

            Usage(Events.PaneAppLost, true, Choice("cause", "gone", "noAnswer", "update"), Ms),
            Usage(Events.PaneFrozen, true, Ms),

            Usage(Events.TemplateChosen, true,
                Template,
                Choice("kind", "template", "clause"),
                Choice("from", "search", "recent", "favourite", "browse")),

            Usage(Events.FormDone, true, Template,
                Count("fields"), Count("prefilled"), Count("prefillChanged"),
                Flag("earlierAnswers"),
                Count("requiredLeft"), Ms),

            Usage(Events.FormAbandoned, true,
                Template, Count("answered"), Count("requiredLeft"), Ms),

            Usage(Events.FormRefused, true,
                Template,
                Choice("reason", "required", "outOfRange", "format", "appCheck"),
                Count("requiredLeft"), Count("problems")),

            Usage(Events.DocumentMade, false,
                Template, Ms,
                new("size", TelemetryKind.Bucket, null),
                Count("clauses"),
                Choice("as", "new", "remade", "companion", "copy")),

            Usage(Events.DocumentFiled, false,
                Choice("place", Places), Connection, Ms, Flag("oneDriveFallback")),
            Usage(Events.DocumentFileFailed, false,
                Choice("place", Places), Choice("reason", Reasons)),

            Usage(Events.RefillOffered, true,
                  Template, Choice("reason", "newVersion", "answersChanged"),
                  Count("edited"), Count("moved")),
            Usage(Events.RefillDone, true,
                  Template, Count("slots"), Count("kept"), Count("putBack"),
                  Count("partsAdded"), Count("partsRemoved"), Flag("newVersion"), Ms),

            Usage(Events.DocumentRecovered, false, Template, Count("slots")),
            Usage(Events.ClausePlaced, true,
                  new("clause", TelemetryKind.Pseudonym, null),
                  Choice("from", "search", "generated", "swap", "check"),
                  Flag("createDocument"), Ms),

            Usage(Events.ClausesChecked, false,
                Count("clauses"), Count("unchanged"), Count("edited"),
                Count("outOfDate"), Count("notInLibrary"), Count("notApproved"),
                Flag("createDocument"), Ms),

            Usage(Events.DocIdStamped, false,
                Choice("outcome", "stamped", "off", "notInDms", "signedOut", "unavailable"),
                Choice("system", "imanage", "netdocuments", "microsoft365", "folder", "demo", "none"),
                Choice("from", "pane", "save")),

            Usage(Events.ParagraphsMatched, false,
                Count("candidates"), Count("unchanged"), Count("edited"),
                Count("different"), Count("outOfDate"), Count("notInLibrary"),
                Count("positions"), Count("more"), Ms),

            Usage(Events.DraftingNotesRemoved, true, Count("notes")),

            Usage(Events.PrefillUsed, true,
                Choice("source", "matterList", "directory", "contacts", "earlier"), Count("fields")),

            Usage(Events.ImanageStart, false, Choice("outcome", "offered", "noMatter",
                                                     "noConnection", "unreadable", "taken", "dismissed")),

            Usage(Events.TemplatePrepared, false,
                  Count("controls"),
                  Count("problems"),
                  Choice("importer", "contentControls", "bookmarks", "fields", "placeholders", "macros")),
            Usage(Events.TemplateTested, false, Count("slots")),
            Usage(Events.TemplatePublished, false,
                  Choice("kind", "template", "clause"),
                  Count("version"),
                  Flag("mustUpdate"), Flag("notes"), Flag("approved")),
            Usage(Events.TemplateRetired, false, Flag("superseded"), Flag("approved")),

            Usage(Events.TemplateSubmitted, false,
                  Choice("kind", "template", "clause"),
                  Choice("action", "publish", "retire"),
                  Flag("mustUpdate"), Flag("notes")),
            Usage(Events.TemplateReviewed, false,
                  Choice("kind", "template", "clause"),
                  Choice("action", "publish", "retire"),
                  Choice("outcome", "approved", "rejected", "withdrawn")),
            Usage(Events.TemplateGated, false,
                  Choice("at", "check", "publish", "submit"),
                  Count("checks"), Count("failed"),
                  Count("fixtures"), Count("edges"), Count("replayed"),
                  Flag("overridden")),

            Usage(Events.FirmSettingsPublished, false,
                  Count("version"), Count("routingChanges"), Flag("defaults"), Flag("rollBack")),

            Usage(Events.ClauseBankRead, false,
                  Choice("split", "glossary", "headings"),
                  Count("clauses"), Count("changed"), Count("questions"), Count("duplicates")),
            Usage(Events.ClauseBankImported, false,
                  Count("chosen"), Count("drafted"), Count("failed"), Count("notReady")),

            Usage(Events.ProposalSent, false,
                  Choice("kind", "clause"), Flag("newVersion"), Count("words")),
            Usage(Events.ProposalDecided, false,
                  Choice("kind", "clause"), Choice("outcome", "drafted", "declined")),

            Usage(Events.MigrationAssessed, false,
                  Choice("status", "ready", "review", "unsupported"),
                  Choice("importer", "contentControls", "bookmarks", "fields", "placeholders", "macros", "other", "none"),
                  Choice("macros", "none", "read", "locked", "noSource", "unreadable"),
                  Count("findings"), Flag("chosen")),
            Usage(Events.MigrationImported, false,
                  Count("chosen"), Count("drafted"), Count("failed"), Count("notReady")),

            new TelemetryEventSpec(
                Events.OpFailed,
                TelemetrySwitch.Errors,
                false,
                [
                    Choice("op", RefusalTelemetry.Ops.ToArray()),
                    Choice("code", Lornetec.HttpListener.Create.Models.CreateErrorCodes.All.ToArray())
                ]),

            new TelemetryEventSpec(
                Events.ContractMismatch,
                TelemetrySwitch.Errors,
                true,
                [
                    Choice("route", "templates", "template", "refill"),
                    Count("fields"),
                    Choice("problem", "missing", "wrongType", "other")
                ]),

            new TelemetryEventSpec(
                Events.IpcUnavailable,
                TelemetrySwitch.Errors,
                false,
                [
                    Choice("reason", "busy", "denied", "other")
                ]),

            new TelemetryEventSpec(
                Events.IpcRecovered,
                TelemetrySwitch.Errors,
                false,
                [
                    Count("attempts"),
                    Ms
                ]),

            new TelemetryEventSpec(
                Events.Error,
                TelemetrySwitch.Errors,
                false,
                [
                    Choice("area", "desktop", "listener", "pane", "settingsWindow", "libraryWindow"),
                    new TelemetryProperty("stage", TelemetryKind.Code, null),
                    new TelemetryProperty("type", TelemetryKind.Code, null),
                    new TelemetryProperty("inner", TelemetryKind.Code, null),
                    new TelemetryProperty("hresult", TelemetryKind.Code, null),
                    new TelemetryProperty("code", TelemetryKind.Code, null),
                    new TelemetryProperty("frames", TelemetryKind.Code, null),
                    Count("others"),
                    Flag("handled")
                ]),
        }.ToDictionary(spec => spec.Name, StringComparer.Ordinal);

    // -- helpers -------------------------------------------------------------

    private static TelemetryEventSpec Usage(
        string name, bool fromPane, params TelemetryProperty[] properties) =>
        new(name, TelemetrySwitch.Usage, fromPane, properties);

    /// <summary>
    /// Only Choice carries an allowed-values array. The params form accepts either listed literals
    /// or a whole vocabulary array such as Places. A single value, as with Choice("kind", "clause")
    /// on Proposal.Sent, leaves just one accepted value.
    /// </summary>
    private static TelemetryProperty Choice(string name, params string[] choices) =>
        new(name, TelemetryKind.Choice, choices);

    /// <summary>
    /// Count and Flag, like the directly built Version, Duration, Pseudonym, Code and Bucket
    /// properties, pass null for the allowed values.
    /// </summary>
    private static TelemetryProperty Count(string name) =>
        new(name, TelemetryKind.Count, null);

    private static TelemetryProperty Flag(string name) =>
        new(name, TelemetryKind.Flag, null);
}
