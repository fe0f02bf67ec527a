/*
 * Registers the HTTP routes that a CreateListener serves for library management, all backed by one
 * DocumentStore and helpers built in the constructor. Draft-editing routes read the current
 * template with store.Template(id), apply a Form transform and write the result back with
 * store.Set, so each edit is a read-modify-write on the stored template. Other routes render test
 * summaries, search matters locally and across the firm's external sources, look up identities,
 * publish firm settings and export diagnostics as a zip. Request bodies come either through typed
 * MapPost<T> bindings or from Json.Read inside the handler. Register must be called before any of
 * these routes answer.
 */
using System.Net;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Settings;
using Lornetec.HttpListener.Create.Testing;
using NameIdentity = Lornetec.HttpListener.Create.Matters.NameIdentity;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>Library management JSON endpoints mounted on the native proxy listener.</summary>
public sealed partial class CreateLibraryBindings : IDisposable
{
    private readonly DocumentStore store;
    private readonly SourceSetup setup;
    private readonly FormValidator validator;
    private readonly ProviderIssues issues;
    private readonly Catalog catalog;
    private readonly RedactionStore redactions;
    private readonly MatterStore matters;
    private readonly MatterSources matterSources;
    private readonly TemplateRenderer renderer;
    private readonly CreateSettings firm;
    private readonly CreateDiagnostics diagnostics;
    private readonly IdentityStore identity;

    public CreateLibraryBindings(DocumentStore store, SourceSetup setup, CreateSettings firm, CreateDiagnostics? diagnostics = null)
    {
        this.store = store;
        this.setup = setup;
        this.firm = firm;
        validator = new FormValidator(store);
        issues = new ProviderIssues(driver: new MarkdownDriver());
        catalog = new Catalog(store);
        redactions = firm.NewRedactionStore();
        matters = new MatterStore(firm.MatterStore);
        matterSources = new MatterSources();
        renderer = new TemplateRenderer(store, setup);
        // When no diagnostics object is passed, one is built with all three constructor arguments
        // null, so the field is never null after construction.
        this.diagnostics = diagnostics ?? new CreateDiagnostics(null, null, null);

        // The identity store is opened on firm.ModelStore, not on firm.MatterStore, which backs
        // the matters field.
        identity = new IdentityStore(firm.ModelStore);
    }

    public void Register(CreateListener listener)
    {
        listener.MapGet("/v1/list", req => Response.OfData(JsonSerializer.Serialize(store.List())));
        // "/v1/items/" is 10 characters, so Path[10..] is the item id after the prefix:
        // "/v1/items/abc" yields "abc". A bare "/v1/items/" gives an empty id and a 400 response.
        listener.MapGet("/v1/items/",
            req => req.Path[10..] is { Length: > 0 } itemId ? Response.OfData(store.Serialized(itemId)) : Fail(HttpStatusCode.BadRequest));

        listener.MapPost<DraftChange>("/v1/draft", (req, body) =>
        {
            store.Set(body.Id, body.Form);

            // The template is read back after Set, so the response reflects the stored form rather
            // than the request body.
            return Response.OfAny(store.Template(body.Id));
        });

        listener.MapPost("/v1/draft/issues", req =>
        {
            var body = Json.Read<DraftChange>(req);
            // Validation reads the stored template only; the DraftChange form in the body is not
            // applied or saved.
            var (qc, cc) = store.Template(body.Id).ToQuestionsAndClauses();
            return Json.OfObject(issues.Validate(qc, cc));
        });

        listener.MapPost<IdPayload>("/v1/publish", (req, body) =>
        {
            store.Publish(body.Id);

            return Response.OfString("Supporting published . . .");
        });

        listener.MapPost("/v1/draft/questions/make", req =>
        {
            var body = Json.Read<MakeQuestionRequest>(req);
            // The new question is added to the current template and saved; the response is the
            // template read back after that write.
            store.Set(body.Id, Form.WithNewQuestion(store.Template(body.Id), body.Wording, body.Label));

            return Json.OfString(store.Template(body.Id));
        });

        listener.MapPost<ClauseWordingChange>("/v1/draft/clauses/wording", (req, body) =>
        {
            // The clause is chosen by Wording.SinceId and its new text is Wording.ToString().
            store.Set(body.Id, Form.SetClauseWording(store.Template(body.Id), body.Wording.SinceId!, body.Wording.ToString()));

            return Response.OfString("New wording set");
        });

        listener.MapPost<ClauseWordingChange>("/v1/draft/clauses/hide", (req, body) =>
        {
            var clause = body.Wording.SinceId!;
            store.Set(body.Id, Form.SetClauseHidden(store.Template(body.Id), clause, body.Wording.IsAlwaysHidden,
                "draft"));

            return Response.OfString("New hidden status set");
        });

        listener.MapPost<FieldRef>("/v1/draft/questions/types/hide", (req, body) =>
        {
            // Hide and unhide differ only in the final argument, false here and true in the unhide
            // route; both use the HideTypesOnlyForDraft policy and save cleanup.Template.
            FormCleanup cleanup = Form.SetQuestionTargetsHidden(store.Template(body.Id), body.Field,
                QuestionSourcePolicy.HideTypesOnlyForDraft, false);

            store.Set(body.Id, cleanup.Template);

            return Response.OfString(HtmlText.TypeHideHtml());
        });
        listener.MapPost<FieldRef>("/v1/draft/questions/types/unhide", (req, body) =>
        {
            FormCleanup cleanup = Form.SetQuestionTargetsHidden(store.Template(body.Id), body.Field,
                QuestionSourcePolicy.HideTypesOnlyForDraft, true);

            store.Set(body.Id, cleanup.Template);

            return Response.OfString(HtmlText.TypeUnhideHtml());
        });


        listener.MapPost<RemoveQuestion>("/v1/draft/questions/remove", (req, body) =>
        {
            FormCleanup cleanup = Form.RemoveQuestion(store.Template(body.Id), body.QuestionIds);

            store.Set(body.Id, cleanup.Template);

            // With Comments at zero, the reply lists only the protected questions and open
            // template fields; otherwise it starts with "Removed . . ." and also lists the
            // affected documents.
            return Response.OfString(cleanup.Comments == 0 ? HtmlText.OfRemovedDoc(
                   cleanup.ProtectedQuestions,
                   cleanup.OpenTemplateFields) : "Removed . . .\n" + HtmlText.OfRemovedDoc(cleanup.ProtectedQuestions,
                   cleanup.OpenTemplateFields, cleanup.AffectedDocuments) );
        });

        listener.MapPost<RemoveClauses>("/v1/draft/clauses/remove", (req, body) =>
        {
            FormCleanup cleanup = Form.RemoveClauses(store.Template(body.Id), body.ClauseIds);

            store.Set(body.Id, cleanup.Template);

            // Same response shape as question removal, but built from the clause counterparts of
            // the cleanup result.
            return Response.OfString(cleanup.Comments == 0 ? HtmlText.OfRemovedDoc(
                   cleanup.ProtectedClauses,
                   cleanup.OpenTemplateClauses) : "Removed . . .\n" + HtmlText.OfRemovedDoc(cleanup.ProtectedClauses,
                   cleanup.OpenTemplateClauses, cleanup.RemovedCommentAffectedDocuments));
        });

        listener.MapPost("/v1/create", req =>
        {
            var body = Json.Read<List<string>>(req);

            // Each posted id becomes a Catalogue.Item paired with its stored name, keeping the
            // order of the request list.
            return Json.OfObject(
                body.Select(s => new Lornetec.HttpListener.Create.Catalogue.Item(s, store.Name(s)!)));
        });

        listener.MapPost("/v1/test", req =>
        {
            var body = Json.Read<TestRequest>(req);

            Template template = store.Template(body.Id);

            // The renderer gets a new SourceSetup copying only Languages, Questions and Clauses
            // from setup, joined to an empty reference list, plus the posted answers and the fixed
            // entry "select-mutual".
            return Json.OfObject(renderer.JsonSummary(template, SourceReferences.Concat(Enumerable.Empty<string>(),
                    new SourceSetup(Languages: setup.Languages, Questions: setup.Questions,
                            Clauses: setup.Clauses)), body.Answers,
                ["select-mutual"]));
        });

        listener.MapPost<MatterAnswersRequest>("/v1/matter/answers", (req, body) =>
        {
            CreateMatter matter = matters.Read(body.MatterId);

            Lornetec.HttpListener.Matters.Matter clientMatter = Clients.ToMatter(matter);

            // The test runs with saveTemplate false, Docx output and Partial answering, starting
            // from an empty stamped delta for the matter converted by Clients.ToMatter.
            SavedTemplateTest test = ProvideAnswers.ForTemplateSaveTest(matters.Stamping(), matters.Folder,
                store.Template(body.Id), StampedDelta.EmptyFor(clientMatter), matter, saveTemplate: false,
                outputType: Drd.OutputType.Docx,
                ProvideAnswers.Options.Partial);

            // A null matter name becomes an empty string, and only the number of stamped clients
            // is returned, not the clients themselves.
            return Json.OfObject(new TestAnswersResponse(matter.Name ?? "", test.Answers,
                test.StampedClients.Count));
        });

        listener.MapPost<MatterSearchRequest>("/v1/matters/search", (req, body) =>
        {
            // A blank query asks for 15 recent summaries instead of running a search.
            List<MatterSummaryDto> baseRecords = string.IsNullOrWhiteSpace(body.Query)
                ? matters.RecentSummaries(15)
                : matters.Search(body.Query);

            // Query all active configured external clients in parallel so a slow or down
            // source doesn't gate the local results (or each other) on the request path.
            IReadOnlyList<string> sourceNames = matterSources.AvailableFor(firm);
            Task<ExternalSearchResult>[] queries = sourceNames
                .Select(name => matterSources.SearchAsync(name, firm,
                    string.IsNullOrWhiteSpace(body.Query) ? "" : body.Query))
                .ToArray();
            // Task.WaitAll blocks this handler until every source query completes; a faulted query
            // makes WaitAll throw an AggregateException instead of returning.
            Task.WaitAll(queries);

            // OfType<string> drops null warnings, so only sources that reported a warning add an
            // entry.
            var warnings = queries.Select(q => q.Result.Warning).OfType<string>().ToList();
            var externalClients = queries.Select(q => q.Result.Matters).ToArray();
            var merged = matterSources.Merge(baseRecords, externalClients)
                .Select(result => new MatterSummaryDto(
                    result.Id,
                    result.Label,
                    result.Description,
                    result.Source,
                    matterSources.SourceLabel(result.Source, firm),
                    result.ExternalId,
                    result.Multiple))
                .ToList();

            // Reached sources are counted as configured sources minus warnings: 3 sources with 1
            // warning give 2 reached.
            int clientsReached = sourceNames.Count - warnings.Count;

            return Json.OfObject(new MatterSearchResponse(merged, Warnings: warnings, ClientCount: sourceNames.Count,
                ClientsReached: clientsReached));
        });

        listener.MapPost<MatterRememberRequest>("/v1/matters/remember", (req, body) =>
        {
            // The reply is an empty string whatever RememberExternal does with the id.
            matterSources.RememberExternal(body.Id);

            return Response.OfString("");
        });

        listener.MapPost<MatterSourceSearch>("/v1/matters/source", async (req, body) =>
        {
            // The source is matched by exact, case-sensitive name against the firm's configured
            // sources, and the first match wins.
            FirmMatterSource? client = firm.MatterSources.FirstOrDefault(m =>
                string.Equals(m.Name, body.Source?.Name, StringComparison.Ordinal));

            if (client is null)
            {
                // Source deregistered concurrently (e.g. user removed it after search). Return an empty,
                // warning-carrying result rather than throwing on a lookup that can no longer succeed.
                return Json.OfObject(new MatterSourceSearchResponse(Array.Empty<MatterSummaryDto>(),
                    Warning: $"'{body.Source?.Name}' is no longer available."));
            }

            ExternalSearchResult result = await matterSources.SearchAsync(client.Name!, firm, body.Term ?? "");

            // Inside this handler the name matters is this local list, not the MatterStore field.
            // Each row's source label falls back to the client's Name when its Label is null.
            IReadOnlyList<MatterSummaryDto> matters = result.Matters
                .Select(r => new MatterSummaryDto(
                    r.Id,
                    r.Label,
                    r.Description,
                    r.Source,
                    client.Label ?? client.Name!,
                    r.ExternalId,
                    r.Multiple))
                .ToList();

            return Json.OfObject(new MatterSourceSearchResponse(matters, result.Warning));
        });

        // The posted MatterAnswersRequest is passed to ComputeRedactions and its results are
        // materialised into a list for the response.
        listener.MapPost("/v1/redactions/where", req => Json.OfObject(
            new RedactionsResponse(ComputeRedactions(Json.Read<MatterAnswersRequest>(req)).ToList())));

        listener.MapPost<IdentityRequest>("/v1/identity", (req, body) =>
        {
            // A blank name is rejected with a 400 before the identity store is read.
            if (body.Name.IsBlank())
                return Json.OfBadRequest("name required");

            IReadOnlyDictionary<string, NameIdentity> identities = identity!.ReadAll();

            NameIdentity? byName = IdentityStore.Lookup(identities, body.Name);

            // An unknown name still gets a success response, carrying an IdentityRequest with an
            // empty name rather than an error status.
            if (byName is null)
            {
                return Json.OfObject(new IdentityRequest(""));
            }

            return Json.OfObject(byName);
        });

        listener.MapPost("/v1/firm/publish", req =>
        {
            var body = Json.Read<FirmPublishRequest>(req);

            // The posted settings are expanded with WithFullShape before planning, and the plan
            // receives the set of client source ids and the Confirmed flag.
            var plannedFirm = body.Settings.WithFullShape();
            FirmPublishPlan plan = firm.Publishing.Plan(plannedFirm,
                plannedFirm.ClientSources.Select(s => s.Id).ToHashSet(), body.Confirmed);

            // When the plan is not applied, the plan itself is returned and nothing is saved, so
            // the caller can inspect it and retry.
            if (!plan.IsApplied)
                return Json.OfObject(plan);

            FirmSettingsDocument saved = firm.Document.Save(plannedFirm);

            // The summary is built from the document as saved, converted back to client settings,
            // not from the request body.
            return Json.OfObject(new FirmPublishResult(FirmPublishPlan.SummaryOf(saved.ToClientSettings()),
                "Firm settings published"));
        });

        // The zip bytes are sent with a zip Content-Type and an attachment Content-Disposition,
        // whose filename comes from WebFrameStore.live.File(".diagnostics").
        listener.MapPost("/v1/diagnostics", req =>
        {
            // Snapshot (not the live store) so 'close any open documents' can't
            // move or delete these artifacts while they're being zipped out.
            return Response.OfBytes(
                WebFrameStore.CurrentForDiagnostics.Snapshot().ZipDiagnosticsExport(),
                prefix: ("Content-Type", "application/zip; charset=utf-8"),
                suffix: ("Content-Disposition",
                    $@"attachment; filename=""{WebFrameStore.live.File(".diagnostics")}"""));
        });
    }
}
