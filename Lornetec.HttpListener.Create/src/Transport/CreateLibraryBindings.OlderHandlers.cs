/*
 * Request handlers for one part of the binding class, each taking a typed request and a
 * cancellation token and returning Task<object?> so every handler shares one signature. Most
 * handlers pull fields off the request, pass them to the instance's _tools and wrap the
 * synchronous result with Task.FromResult. Those handlers run to completion before returning and
 * never look at the token. The async ones await _tools or shared services with
 * ConfigureAwait(false) and pass the token on. PaintPages and CheckAttachTemplate are static and
 * use only the aliased Services types, not instance state.
 */
namespace Lornetec.HttpListener.Create.Transport;



using CreateServices = Services;

public sealed partial class CreateLibraryBindings : IDisposable
{
	private sealed partial record MigrationProofRequest;

	/// <summary>
	/// Static, so it needs no instance state and goes straight to the shared DraftLayout service
	/// with the layout id and the From/Count page range.
	/// </summary>
	static async System.Threading.Tasks.Task<object?> PaintPages(LayoutPagesRef request, System.Threading.CancellationToken cancellationToken)
	{
		return await CreateServices.DraftLayout.PaintPagesAsync(request.LayoutId, request.From, request.Count, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Only fully qualified paths reach the reach check, run with the service's own Wait setting.
	/// For example, a relative "templates\a.dotx" returns null without any check, while
	/// "C:\t\a.dotx" is checked.
	/// </summary>
	static async System.Threading.Tasks.Task<object?> CheckAttachTemplate(CheckAttachTemplateRequest request, System.Threading.CancellationToken cancellationToken)
	{
		return System.IO.Path.IsPathFullyQualified(request.Path) ? await CreateServices.AttachTemplateReach.CheckAsync(request.Path, CreateServices.AttachTemplateReach.Wait, cancellationToken).ConfigureAwait(false) : null;
	}

	/// <summary>
	/// Task.FromResult means the lookup has already finished when the task is returned, so a
	/// cancelled token has no effect here.
	/// </summary>
	System.Threading.Tasks.Task<object?> GetVersion(VersionRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.Version(request.Id, request.Version));
	}

	/// <summary>
	/// Unlike GetVersion, this awaits the layout lookup and passes the token on, so cancellation
	/// can stop it part way.
	/// </summary>
	async System.Threading.Tasks.Task<object?> GetVersionLayout(VersionRef request, System.Threading.CancellationToken cancellationToken)
	{
		return await _tools.VersionLayoutAsync(request.Id, request.Version, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Passes the From and To range to _tools unchanged; this handler does not check their order.
	/// </summary>
	System.Threading.Tasks.Task<object?> GetVersionChanges(VersionsRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.VersionChanges(request.Id, request.From, request.To));
	}

	/// <summary>
	/// Both the Small flag and the request's own Now value go to _tools, so the thumbnail depends
	/// on what the caller sends as Now.
	/// </summary>
	System.Threading.Tasks.Task<object?> GetDraftThumbnail(DraftThumbnailRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.DraftThumbnail(request.Id, request.Small, request.Now));
	}

	async System.Threading.Tasks.Task<object?> DraftPages(DraftPagesRef request, System.Threading.CancellationToken cancellationToken)
	{
		return await _tools.DraftPagesAsync(request.Id, request.Count, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The token goes before the Raw flag here, matching DraftLayoutAsync's parameter order rather
	/// than the request's.
	/// </summary>
	async System.Threading.Tasks.Task<object?> DraftLayout(DraftLayoutRef request, System.Threading.CancellationToken cancellationToken)
	{
		return await _tools.DraftLayoutAsync(request.Id, cancellationToken, request.Raw).ConfigureAwait(false);
	}

	System.Threading.Tasks.Task<object?> MarkPlace(MarkPlaceRequest request, System.Threading.CancellationToken cancellationToken)
	{
		// Every marking argument, including Force, is passed through as is. Any checking of the
		// paragraph, start or word count happens inside _tools.
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.MarkPlace(request.Id, request.Source, request.Paragraph, request.Start, request.Words, request.FieldId, request.Label, request.Force));
	}

	System.Threading.Tasks.Task<object?> UnmarkPlace(UnmarkPlaceRequest request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.UnmarkPlace(request.Id, request.Source, request.Slot, request.Force));
	}

	System.Threading.Tasks.Task<object?> MarkPart(MarkPartRequest request, System.Threading.CancellationToken cancellationToken)
	{
		// First and Last bound the part, and When and Repeat are passed along with it without
		// change.
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.MarkPart(request.Id, request.Source, request.First, request.Last, request.Name, request.When, request.Repeat, request.Force));
	}

	System.Threading.Tasks.Task<object?> UnmarkPart(UnmarkPartRequest request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.UnmarkPart(request.Id, request.Source, request.RegionId, request.Force));
	}

	System.Threading.Tasks.Task<object?> UndoPageEdit(UndoPageEditRequest request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.UndoPageEdit(request.Id));
	}

	System.Threading.Tasks.Task<object?> PrepareTemplate(PrepareRequest request, System.Threading.CancellationToken cancellationToken)
	{
		var result = _tools.Prepare(request.Id, request.WordFileBase64, request.FileName, request.Importer, request.Kind, null);
		// Tracking runs only after Prepare returns, so a Prepare that throws records no event. The
		// event carries the control count, the undeclared field count and the importer Prepare
		// reported.
		Track("Template.Prepared", ("controls", result.Controls.Count), ("problems", result.UndeclaredFields.Count), ("importer", result.Importer));
		return System.Threading.Tasks.Task.FromResult<object?>(result);
	}

	System.Threading.Tasks.Task<object?> RemoveRegion(RegionRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.RemoveRegion(request.Id, request.RegionId));
	}

	System.Threading.Tasks.Task<object?> MakeQuestion(MakeQuestionRequest request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.MakeQuestion(request.Id, request.Wording, request.Label));
	}

	System.Threading.Tasks.Task<object?> GetClauseWording(TemplateRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.ClauseWording(request.Id));
	}

	System.Threading.Tasks.Task<object?> SaveClauseWording(ClauseWordingChange request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.SaveClauseWording(request.Id, request.Wording));
	}

	System.Threading.Tasks.Task<object?> GetWordTemplate(TemplateRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.WordTemplate(request.Id));
	}

	System.Threading.Tasks.Task<object?> OpenInWord(TemplateRef request, System.Threading.CancellationToken cancellationToken)
	{
		// Without an App host this throws a Conflict-kind refusal before any copy is made, so no
		// template copy is created in that case.
		var app = _host.App ?? throw new CreateServices.OwnerToolsRefusedException(CreateServices.OwnerToolsRefusedException.Kinds.Conflict, "appUnavailable", "This runs without the Lornetec Create app, so it cannot open Word.");
		// The copy is built for the app's Channel and then handed to the app to open. The handler
		// itself returns a null result.
		app.OpenInWord(_tools.WordTemplateCopy(request.Id, app.Channel));
		return System.Threading.Tasks.Task.FromResult<object?>(null);
	}

	System.Threading.Tasks.Task<object?> GetWordStyles(TemplateRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.WordStylesOf(request.Id));
	}

	System.Threading.Tasks.Task<object?> GetSlotContexts(TemplateRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.SlotContextsOf(request.Id));
	}

	System.Threading.Tasks.Task<object?> DraftTemplate(TemplateRef request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.Draft(request.Id));
	}

	System.Threading.Tasks.Task<object?> SaveDraft(DraftChange request, System.Threading.CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object?>(_tools.SaveDraft(request.Id, request.Form));
	}

	/// <summary>
	/// Flags the named field on the template through _tools and returns whatever that call reports.
	/// </summary>
	System.Threading.Tasks.Task<object?> MarkNotAQuestion(FieldRef request, System.Threading.CancellationToken cancellationToken)
	{return System.Threading.Tasks.Task.FromResult<object?>(_tools.NotAQuestion(request.Id, request.Field));}

	/// <summary>
	/// Returns the result of starting a draft for the template id. Unlike DraftTemplate, it calls
	/// StartDraft rather than Draft.
	/// </summary>
	System.Threading.Tasks.Task<object?> StartDraft(TemplateRef request, System.Threading.CancellationToken cancellationToken)
	{return System.Threading.Tasks.Task.FromResult<object?>(_tools.StartDraft(request.Id));}
}
