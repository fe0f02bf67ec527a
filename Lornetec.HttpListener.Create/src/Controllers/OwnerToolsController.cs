using System;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// Template Owner's surface: the template library, preparing templates,
/// opening them in Word and naming their questions. A refusal with a reason
/// is answered with the status its kind calls for.
/// </summary>
[ApiController]
[Route("create/v1/admin")]
[OwnerTools]
public sealed class OwnerToolsController(
    ITemplateLibrary templates,
    CreateSystems systems,
    CreateHostContext host,
    CreateExtensions extensions)
    : ControllerBase
{
    /// <summary>
    /// Built per controller instance, and ASP.NET Core MVC makes one per request. The matter fields
    /// are read through a lambda on each use, so later settings changes show, and a missing Firm
    /// gives an empty list.
    /// </summary>
    private readonly TemplateOwnerTools _tools = new(
        templates, systems, host.Clock, extensions.Importers)
    {
        Bindings = new BindingCatalogue(
            extensions.Resolvers,
            () => host.Settings.Firm?.MatterFields ?? [])
    };

    /// <summary>
    /// The primary constructor parameter is used only in the field initializer above, so the
    /// actions reach Telemetry and App through this field.
    /// </summary>
    private readonly CreateHostContext _host = host;

    /// <summary>The Library tab's listing.</summary>
    [HttpGet("library")]
    [ProducesResponseType<LibraryListing>(200)]
    public async Task<ActionResult<LibraryListing>> Library(CancellationToken cancellationToken)
    {
        // This is not wrapped in Refusing, so a refusal raised here is not turned into a status.
        var listing = await _tools.LibraryAsync(cancellationToken).ConfigureAwait(false);
        return Ok(listing);
    }

    /// <summary>
    /// The Prepare tab's first button: Word's document in, its controls and
    /// undeclared fields found.
    /// </summary>
    [HttpPost("templates/{id}/prepare")]
    [ProducesResponseType<PrepareResult>(200)]
    public IActionResult Prepare(string id, PrepareRequest request)
        => Answer(() =>
        {
            var result = _tools.Prepare(id, request.WordFileBase64, importerId: request.Importer,
                newQuestions: request.NewQuestions);
            // Tracked only after Prepare returns, so a refused prepare is never counted. Only
            // counts and the importer are sent, not the document.
            _host.Telemetry.Track(Telemetry.TelemetryEvent.Of("Template.Prepared",
                ("controls", result.Controls.Count), ("problems", result.UndeclaredFields.Count),
                ("importer", result.Importer)));
            return result;
        });

    /// <summary>The library's fix button: this template open in Word, ready to mend.</summary>
    [HttpPost("templates/{id}/open")]
    [ProducesResponseType(204)]
    public IActionResult Open(string id) => _host.App is { } app
        ? Refusing(() =>
        {
            // A refusal from WordTemplateCopy gets its status through Refusing. Without an app,
            // the 409 is returned before the tools are touched.
            app.OpenInWord(_tools.WordTemplateCopy(id, app.Channel));
            return NoContent();
        })
        : Conflict(new Models.CreateError
        {
            Code = "appUnavailable",
            Message = "This runs without the Lornetec Create app, so it cannot open Word.",
        });

    /// <summary>The saved Prepare, hydrated on reload; 404 when there is none.</summary>
    [HttpGet("templates/{id}/draft")]
    [ProducesResponseType<Template>(200)]
    public ActionResult<Template> GetDraft(string id)
    {
        // A null draft becomes 404. A refusal thrown here is not mapped.
        var draft = _tools.Draft(id);
        return draft is null
            ? NotFound(new Models.CreateError
            {
                Code = "draftNotFound",
                Message = $"There is no draft of '{id}' on this computer.",
            })
            : Ok(draft);
    }

    /// <summary>A control's label has been read: name the question.</summary>
    [HttpPost("templates/{id}/fields/{field}/label")]
    [ProducesResponseType<DraftSaved>(200)]
    public IActionResult RenameQuestion(string id, string field, QuestionLabel request)
        => Answer(() => _tools.RenameQuestion(id, field, request.Label));

    /// <summary>A control was mis-read: it stops being a question.</summary>
    [HttpPost("templates/{id}/fields/{field}/notAQuestion")]
    [ProducesResponseType<DraftSaved>(200)]
    public IActionResult NotAQuestion(string id, string field)
        => Answer(() => _tools.NotAQuestion(id, field));

    /// <summary>
    /// A value that comes back is answered 200. A refusal is answered by its kind.
    /// </summary>
    private IActionResult Answer<T>(Func<T> act) => Refusing(() => Ok(act()));

    /// <summary>A refusal with a reason is answered by its kind: 400, 404, 409, 422, or otherwise 502.</summary>
    private IActionResult Refusing(Func<IActionResult> act)
    {
        // Only OwnerToolsRefusedException is caught. Any other exception passes on unchanged.
        try
        {
            return act();
        }
        catch (OwnerToolsRefusedException refused)
        {
            var body = new Models.CreateError { Code = refused.Code, Message = refused.Message };
            // Any kind not listed here, including one added later, falls to 502.
            return refused.Kind switch
            {
                OwnerToolsRefusedException.Kinds.Invalid => BadRequest(body),
                OwnerToolsRefusedException.Kinds.NotFound => NotFound(body),
                OwnerToolsRefusedException.Kinds.Conflict => Conflict(body),
                OwnerToolsRefusedException.Kinds.Unprocessable => UnprocessableEntity(body),
                _ => StatusCode(502, body),
            };
        }
    }
}
