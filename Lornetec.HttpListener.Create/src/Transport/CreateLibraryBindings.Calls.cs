using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.WebFrame.Abstractions.Transport;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The built-in Create's calls, answered over the window's transport.
/// </summary>
public sealed partial class CreateLibraryBindings : IDisposable
{
    private readonly TransportHost _transport;
    private readonly CreateHostContext _host;
    private readonly CreateSystems _systems;
    private readonly CreateExtensions _extensions;

    private readonly CancellationTokenSource _closing = new();

    /// <summary>Where unpublished edits wait.</summary>
    private readonly LibraryDraftUploads _draftUploads = new();

    /// <summary>Adopted half-done migrations against this library, for this window.</summary>
    private readonly MigrationWorkspace _migration = new();

    /// <summary>The installer-seeded matter fields; empty until a pack is loaded.</summary>
    private SeedPack seedPack = SeedPack.Empty;

    /// <summary>
    /// Every window call is registered here. The fields come first because the handlers read them
    /// whenever a call arrives.
    /// </summary>
    public CreateLibraryBindings(TransportHost transport, CreateSystems systems, CreateHostContext host,
        ITemplateLibrary templates, CreateExtensions? extensions = null)
    {
        _transport = transport;
        _host = host;
        _systems = systems;
        _extensions = extensions ?? CreateExtensions.BuiltIn();
        // The catalogue's primary library is the one worked on until the window selects another.
        _catalogue = TemplateCatalogue.Of(templates);
        _library = _catalogue.Primary;
        _libraryHost = CreateAccess.For(host, _library);
        _tools = Tools(_library);
        // Subscribed last, after the library, its access and its tools are set. A change pushed at
        // once then finds them in place.
        _catalogue.Changed += PushChanged;

        // "What's in the library?" — the window asks once, when it opens.
        Answer<object>("library.read", async (_, cancellationToken) => await ReadAsync(cancellationToken));

        // "Use a different library" — by key, to one the window was already told about.
        Answer<LibrarySelectRequest>("library.select", async (request, cancellationToken) =>
        {
            var member = _catalogue.ByKey(request.Key);
            // An unknown key is refused before Work is called, so the library in use stays as it
            // was.
            if (member == null)
            {
                throw new Rejected(new CreateError { Code = "libraryNotFound",
                    Message = $"Your firm has no template library '{request.Key}' on this computer." });
            }

            // Work switches libraries before the read, so the answer describes the newly selected
            // one.
            Work(member);
            return await ReadAsync(cancellationToken);
        });

        // The owner's name → the firm mark that puts their work under their own name.
        Answer<IdentityRequest>("library.setUpIdentity", async (request, cancellationToken) =>
        {
            // Authoring runs before anything is changed. Publish, retire, submit and log export
            // run it first too. Approve, reject and withdraw do not.
            Authoring();
            return await _tools.SetUpIdentityAsync(request.Name, cancellationToken);
        });

        // A template's who, where and when — for the page's About bar and its version note.
        Answer<VersionRef>("library.version", (request, _) =>
            Task.FromResult<object>(_tools.Version(request.Id, request.Version)));

        // The layout of one version of a template.
        Answer<VersionRef>("library.versionLayout", async (request, cancellationToken) =>
            await _tools.VersionLayoutAsync(request.Id, request.Version, cancellationToken));

        // Everything published across a template's versions, for what a writer already has.
        Answer<VersionsRef>("library.versionChanges", (request, _) =>
            Task.FromResult<object>(_tools.VersionChanges(request.Id, request.From, request.To)));

        Answer<ThumbnailRef>("library.thumbnail", async (request, cancellationToken) =>
            await ThumbnailAsync(request, cancellationToken));

        Answer<DraftThumbnailRef>("library.draftThumbnail", (request, _) =>
            Task.FromResult<object>(_tools.DraftThumbnail(request.Id, request.Small, request.Now)));

        // A draft's pages as pictures.
        Answer<DraftPagesRef>("library.draftPages", async (request, cancellationToken) =>
            await _tools.DraftPagesAsync(request.Id, request.Count, cancellationToken));

        // A draft's layout.
        Answer<DraftLayoutRef>("library.draftLayout", async (request, cancellationToken) =>
            await _tools.DraftLayoutAsync(request.Id, cancellationToken, request.Raw));

        // Further pages of a layout, as the writer scrolls the pane.
        Answer<LayoutPagesRef>("library.layoutPages", async (request, cancellationToken) =>
            await DraftLayout.PaintPagesAsync(request.LayoutId, request.From, request.Count, cancellationToken));

        // Mark and unmark places and parts.
        Answer<MarkPlaceRequest>("library.markPlace", (request, _) =>
            Task.FromResult<object>(_tools.MarkPlace(request.Id, request.Source, request.Paragraph, request.Start,
                request.Words, request.FieldId, request.Label, request.Force)));
        Answer<UnmarkPlaceRequest>("library.unmarkPlace", (request, _) =>
            Task.FromResult<object>(_tools.UnmarkPlace(request.Id, request.Source, request.Slot, request.Force)));
        Answer<MarkPartRequest>("library.markPart", (request, _) =>
            Task.FromResult<object>(_tools.MarkPart(request.Id, request.Source, request.First, request.Last,
                request.Name, request.When, request.Repeat, request.Force)));
        Answer<UnmarkPartRequest>("library.unmarkPart", (request, _) =>
            Task.FromResult<object>(_tools.UnmarkPart(request.Id, request.Source, request.RegionId, request.Force)));

        // Undo the page's last mark/unmark.
        Answer<UndoPageEditRequest>("library.undoPageEdit", (request, _) =>
            Task.FromResult<object>(_tools.UndoPageEdit(request.Id)));

        // "Prepare this template".
        Answer<PrepareRequest>("library.prepare", (request, _) =>
        {
            var prepared = _tools.Prepare(request.Id, request.WordFileBase64,
                request.FileName, request.Importer, request.Kind);
            // Only counts and the importer are tracked, never the template's content.
            Track("Template.Prepared", ("controls", prepared.Controls.Count),
                ("problems", prepared.UndeclaredFields.Count), ("importer", prepared.Importer));
            return Task.FromResult<object>(prepared);
        });

        // Server-owned mark operations.
        Answer<RegionRef>("library.removeRegion", (request, _) =>
            Task.FromResult<object>(_tools.RemoveRegion(request.Id, request.RegionId)));
        Answer<MakeQuestionRequest>("library.makeQuestion", (request, _) =>
            Task.FromResult<object>(_tools.MakeQuestion(request.Id, request.Wording, request.Label)));

        // A clause's own text, for the clauses page's wording window.
        Answer<TemplateRef>("library.clauseWording", (request, _) =>
            Task.FromResult<object>(_tools.ClauseWording(request.Id)));

        // Writes that text into the clause's file, for the clauses page's wording window.
        Answer<ClauseWordingChange>("library.saveClauseWording", (request, _) =>
            Task.FromResult<object>(_tools.SaveClauseWording(request.Id, request.Wording)));

        // The template's file.
        Answer<TemplateRef>("library.wordTemplate", (request, _) =>
            Task.FromResult<object>(_tools.WordTemplate(request.Id)));

        // Hand it to Word — only where this runs under the app.
        Answer<TemplateRef>("library.openInWord", (request, _) =>
        {
            // The app is checked before any copy of the template is made. Without it the call is
            // refused as a conflict and nothing is written.
            var app = _host.App ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict,
                "appUnavailable", "This runs without the Lornetec Create app, so it cannot open Word.");
            app.OpenInWord(_tools.WordTemplateCopy(request.Id, app.Channel));

            // Success carries no value. The window only learns that Word was asked.
            return Task.FromResult<object>(null!);
        });

        // The styles of the template's file.
        Answer<TemplateRef>("library.wordStyles", (request, _) =>
            Task.FromResult<object>(_tools.WordStylesOf(request.Id)));

        Answer<TemplateRef>("library.slotContexts", (request, _) =>
            Task.FromResult<object>(_tools.SlotContextsOf(request.Id)));

        // The draft's questionnaire as the window reads it.
        Answer<TemplateRef>("library.draft", (request, _) =>
            Task.FromResult<object>(_tools.Draft(request.Id)));

        // "Save draft" — the window's model sent back and stored.
        Answer<DraftChange>("library.saveDraft", (request, _) =>
            Task.FromResult<object>(_tools.SaveDraft(request.Id, request.Form)));

        // "No" — the field is not a question.
        Answer<FieldRef>("library.notAQuestion", (request, _) =>
            Task.FromResult<object>(_tools.NotAQuestion(request.Id, request.Field)));

        // "Start gathering": turn the template into a draft.
        Answer<TemplateRef>("library.startDraft", (request, _) =>
            Task.FromResult<object>(_tools.StartDraft(request.Id)));

        // "Do you have everything here?" — runs the real generator on this machine, nothing saved is changed.
        Answer<TestRequest>("library.test", (request, _) =>
        {
            // Missing answers test as none, so an empty questionnaire still runs the generator.
            var done = _tools.Test(request.Id, request.Answers ?? Array.Empty<AnswerDto>());
            Track("Template.Tested", ("slots", done.Slots.Count));
            return Task.FromResult<object>(done);
        });

        // The same test, with the generated file opened in Word where this runs under the app.
        Answer<TestRequest>("library.openTest", (request, _) =>
        {
            // The app is checked first, so without it the test is not run at all.
            var app = _host.App ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict,
                "appUnavailable", "This runs without the Lornetec Create app, so it cannot open Word.");
            var done = _tools.Test(request.Id, request.Answers ?? Array.Empty<AnswerDto>());
            Track("Template.Tested", ("slots", done.Slots.Count));
            app.OpenInWord(_tools.TestCopy(request.Id, done.DocxBase64));

            return Task.FromResult<object>(done);
        });

        // "Preview how this will end up looking" — renders the real result.
        Answer<TestRequest>("library.testLayout", async (request, cancellationToken) =>
            await _tools.TestLayoutAsync(request.Id, request.Answers ?? Array.Empty<AnswerDto>(), cancellationToken));

        // A matter's saved answers, put back onto the page.
        Answer<MatterAnswersRequest>("library.matterAnswers", (request, _) =>
            Task.FromResult<object>(_tools.MatterAnswers(request.Id, request.MatterId)));

        // The firm's own matter system, matches ranked.
        Answer<MatterSearchRequest>("matters.search", (request, _) =>
        {
            // A missing query searches as an empty string, and surrounding spaces are trimmed. The
            // set passed is new and empty on every call.
            var found = _systems.Matters.Ranked((request.Query ?? string.Empty).Trim(),
                new HashSet<string>(StringComparer.Ordinal));
            // more counts the matches beyond the listed ones and never goes below zero. For
            // example, if MattersListed were 20, 25 matches list 20 with more = 5, and 3 matches
            // list 3 with more = 0.
            return Task.FromResult<object>(new
            {
                matters = found.Take(MattersListed).Select(Choice),
                more = Math.Max(0, found.Count - MattersListed)
            });
        });

        // … and the firm's live matter systems, each asked where it asks.
        Answer<MatterSearchRequest>("matters.live", async (request, cancellationToken) =>
        {
            var live = _systems.LiveMatters;
            // With no live matter system the answer keeps the same shape, with empty lists and no
            // problem. The window reads both cases the same way.
            if (live == null) return new { found = Array.Empty<object>(), recent = Array.Empty<object>(), mine = Array.Empty<object>(), problem = (string?)null };
            var search = await live.BrowseAsync(request.Query, cancellationToken);
            return new
            {
                found = search.Found.Select(Choice),
                recent = search.Recent.Select(Choice),
                mine = search.Mine.Select(Choice),
                problem = search.Problem
            };
        });

        // Remember a live matter by its id.
        Answer<MatterRememberRequest>("matters.remember", (request, _) =>
            Task.FromResult<object>(_systems.LiveMatters?.Remember(request.Id) == true));

        // Send the page's work to the firm and put it live — no hold, no approver.
        Answer<PublishRequest>("library.publish", async (request, cancellationToken) =>
        {
            Authoring();
            // The account already in use — plugin mode has one on file; standalone asks of the operating system.
            var actor = _host.App?.SignedInAs ?? _systems.Directory.CurrentUser()?.Email;
            // An empty actor is sent as null, so an empty string is never recorded as a publisher.
            var published = await _tools.PublishAsync(request.Id, cancellationToken, request.MustUpdate, request.Notes,
                string.IsNullOrEmpty(actor) ? null : actor, request.GateReason);
            // Tracking comes after the publish call, so a publish that throws is never counted.
            // The kind is "clause" only when the published version is found and is a clause.
            // Otherwise it is "template".
            Track("Template.Published",
                ("kind", Templates.Find(request.Id, published.Version)?.IsClause == true ? "clause" : "template"),
                ("version", published.Version), ("mustUpdate", request.MustUpdate != null),
                ("notes", !string.IsNullOrWhiteSpace(request.Notes)), ("approved", false));
            return published;
        });

        // Retire a template straight away, with no review.
        Answer<RetireRequest>("library.retire", async (request, cancellationToken) =>
        {
            Authoring();
            // Tracking follows the retirement, so a failed retire is never counted.
            await _tools.RetireAsync(request.Id, cancellationToken, request.SupersededBy);
            Track("Template.Retired", ("superseded", request.SupersededBy != null), ("approved", false));

            return (object?)null;
        });

        // The same moves through the review gate, waiting for someone else's approval.
        Answer<SubmitRequest>("library.submit", async (request, cancellationToken) =>
        {
            Authoring();
            // Action is compared exactly and case-sensitively. Anything but "retire" or "publish"
            // is rejected before any tool is called and before anything is tracked.
            var result = request.Action switch
            {
                "retire" => await _tools.SubmitRetireAsync(request.Id, cancellationToken, request.SupersededBy, request.Notes),
                "publish" => await _tools.SubmitPublishAsync(request.Id, cancellationToken, request.MustUpdate, request.Notes, request.GateReason),
                _ => throw new Rejected(new CreateError
                    { Code = "requestInvalid", Message = $"A submission publishes or retires, not '{request.Action}'." })
            };

            // Tracking follows the submission, so a refused action is never counted.
            Track("Template.Submitted", ("kind", KindOf(result.Kind)), ("action", result.Action), ("mustUpdate", request.MustUpdate != null),
                ("notes", !string.IsNullOrWhiteSpace(request.Notes)));

            return result;
        });

        // "What this changes" — the changes of a submission; thumbnails are asked for one at a time.
        Answer<SubmissionRef>("library.submissionChanges", async (request, cancellationToken) =>
            await _tools.ChangesAsync(request.TemplateId, request.SubmissionId, cancellationToken));
        Answer<SubmissionThumbnailRef>("library.submissionThumbnail", async (request, cancellationToken) =>
        {
            var image = await _tools.SubmissionThumbnailAsync(request.TemplateId, request.SubmissionId, request.Small, cancellationToken);
            // A submission without a thumbnail answers null rather than an empty picture. The
            // image bytes go to the window as base64.
            return image == null ? null : new ThumbnailFile(Convert.ToBase64String(image));
        });

        // An approver's answers to a submission.
        Answer<SubmissionRef>("library.approve", async (request, cancellationToken) =>
        {
            var result = await _tools.ApproveAsync(request.TemplateId, request.SubmissionId, cancellationToken);
            // Reviewed runs before tracking, so the review note is made even if tracking fails.
            // Any action other than "publish" is tracked as a retirement.
            Reviewed(result, "approved");
            if (result.Action == "publish")
                Track("Template.Published", ("kind", KindOf(result.Kind)), ("version", result.Version),
                    ("mustUpdate", Templates.Find(result.TemplateId, result.Version.GetValueOrDefault())?.MustUpdate != null),
                    ("notes", Templates.Find(result.TemplateId, result.Version.GetValueOrDefault())?.Published?.Notes != null), ("approved", true));
            else
                Track("Template.Retired", ("superseded", Templates.SupersededBy(result.TemplateId) != null), ("approved", true));

            return result;
        });
        Answer<RejectRequest>("library.reject", async (request, cancellationToken) =>
        {
            // Reject and withdraw answer with what Reviewed returns. Approve answers with the
            // tool's own result.
            var result = await _tools.RejectAsync(request.TemplateId, request.SubmissionId, request.Reason, cancellationToken);
            return Reviewed(result, "rejected");
        });
        Answer<SubmissionRef>("library.withdraw", async (request, cancellationToken) =>
        {
            var result = await _tools.WithdrawAsync(request.TemplateId, request.SubmissionId, cancellationToken);
            return Reviewed(result, "withdrawn");
        });

        // "Edit" for a submission: its work, back as the writer's own unpublished edits.
        Answer<SubmissionRef>("library.editAgain", async (request, cancellationToken) =>
            await _tools.EditAgainAsync(request.TemplateId, request.SubmissionId, cancellationToken));

        // The library page's "Clauses" tab.
        Answer<object>("library.clauses", (_, _) =>
            Task.FromResult<object>(ClauseOverviews.Of(Templates)));

        // The extension points: a host's clause banks and its importers, registered at startup.
        AnswerClauseBank(_extensions.ClauseBanks);

        // Drafting proposals.
        AnswerProposals();

        // The unpublished-edits mirror.
        AnswerLibraryDrafts();

        AnswerGate();

        // The migration surface.
        AnswerMigration((extensions ?? CreateExtensions.BuiltIn()).Importers);

        // The matter fields from seed packs.
        AnswerSeeds();

        // The firm's own page. Null where nothing publishes.
        _firm = systems.Publisher == null ? null
            : new FirmSettingsTools(systems.Publisher, host.Settings, host.App, host.Clock, systems.AfterPublish)
                { Libraries = _catalogue, Resolvers = _extensions.Resolvers, ProfileWriters = _extensions.ProfileWriters };

        Answer<object>("firm.read", async (_, cancellationToken) =>
            await Firm().ReadAsync(cancellationToken));

        // Would these settings publish cleanly — nothing changed.
        Answer<FirmSettingsDocument>("firm.check", async (request, cancellationToken) =>
            await Firm().CheckAsync(request, cancellationToken));

        // The firm's library catalogue.
        Answer<object>("firm.catalogue", (_, _) =>
            Task.FromResult<object>(FirmCatalogue()));

        // What a matter source of the given rule can be discovered as.
        Answer<FirmMatterSource>("firm.discover", async (request, cancellationToken) =>
            await DiscoverAsync(request, cancellationToken));

        // A document id in a chosen format.
        Answer<DocIdPreviewRequest>("firm.docIdPreview", async (request, cancellationToken) =>
            await _tools.DocIdPreviewAsync(request.Format, request.Placement, request.Style, request.TemplateId,
                cancellationToken));

        // One library clause inside a host template.
        Answer<ClauseInTemplateRequest>("library.clauseInTemplate", async (request, cancellationToken) =>
            await _tools.ClauseInTemplateAsync(request.ClauseId, request.HostId, cancellationToken));

        // "Where should the house style go?" — a preview of the house style.
        Answer<HouseStylePreviewRequest>("firm.houseStylePreview", async (request, cancellationToken) =>
            await _tools.HouseStylePreviewAsync(request.Culture, request.Placeholders, request.GuidanceStyles,
                request.TemplateId, cancellationToken));

        // Whether an attached template's path can be reached; only a full path is checked.
        Answer<CheckAttachTemplateRequest>("firm.checkAttachTemplate", async (request, cancellationToken) =>
            Path.IsPathFullyQualified(request.Path)
                ? await AttachTemplateReach.CheckAsync(request.Path, AttachTemplateReach.Wait, cancellationToken)
                : null);

        // What a matter source hands over today.
        Answer<FirmMatterSource>("firm.preview", async (request, cancellationToken) =>
            await PreviewAsync(request, cancellationToken));

        // One term against one matter source.
        Answer<MatterSourceSearch>("firm.previewSearch", async (request, cancellationToken) =>
            await PreviewSearchAsync(request.Source, request.Term, cancellationToken));

        // Sign in to a firm connection through the app.
        Answer<FirmConnection>("firm.signIn", async (request, cancellationToken) =>
        {
            // A missing request is treated as if there were no app. Either way the answer is the
            // same problem message, not an error.
            var app = request == null ? null : _host.App;
            if (app == null)
            {
                return new FirmSignIn { Problem = "This needs the Lornetec Create app on your computer." };
            }

            // The request is non-null here, because app can only be set when request was.
            var answer = await app.SignInToUnpublishedAsync(request!, cancellationToken);
            // A null answer from the app becomes a problem for the writer rather than an empty
            // result.
            return answer ?? new FirmSignIn { Problem = "Give where it is first." };
        });

        // The connected account's organisation. Null where there is no app.
        Answer<object>("firm.myOrganisation", (_, _) =>
            Task.FromResult<object>(_host.App?.MyOrganisation!));

        Answer<FirmPublishRequest>("firm.publish", async (request, cancellationToken) =>
        {
            // Live matter checks first: problems refuse, warnings need confirmation.
            var (problems, warnings) = await LiveMatterChecksAsync(request.Settings, cancellationToken);
            // Live matter checks decide before anything is published. Problems always refuse, even
            // when Confirmed is set. Warnings refuse only until the writer confirms. For example,
            // no problems, two warnings and Confirmed false come back as NeedsConfirmation with
            // the two warnings added. The same request with Confirmed true goes on to publish.
            if (problems.Count > 0 || (warnings.Count > 0 && !request.Confirmed))
            {
                var check = await Firm().CheckAsync(request.Settings, cancellationToken);
                // When there are problems, only the problems are merged into the check. The live
                // warnings are not added to that answer. The firm's own check runs either way, so
                // the window sees both kinds of finding together.
                return problems.Count > 0
                    ? new FirmSettingsPublished { Check = check with { Problems = [.. check.Problems, .. problems] } }
                    : new FirmSettingsPublished
                        { NeedsConfirmation = true, Check = check with { Warnings = [.. check.Warnings, .. warnings] } };
            }

            // Publish and roll-back share Published. Only roll-back passes true.
            return Published(await Firm().PublishAsync(request.Settings, request.Confirmed, cancellationToken), false);
        });

        Answer<FirmVersionRequest>("firm.version", async (request, cancellationToken) =>
            await Firm().ReadVersionAsync(request.Version, cancellationToken));

        Answer<FirmRollBackRequest>("firm.rollBack", async (request, cancellationToken) =>
            Published(await Firm().RollBackAsync(request.Version, request.Confirmed, cancellationToken), true));

        // Export the firm publishing log.
        Answer<LogExportRequest>("log.export", async (request, cancellationToken) =>
        {
            Authoring();
            // The token passed to Task.Run only keeps the export from starting. FirmLogExport.Run
            // is not given it, so once the export has begun it runs to the end.
            return await Task.Run(() => FirmLogExport.Run(_host.Settings, request.From, request.To, request.Events), cancellationToken);
        });
    }
}
