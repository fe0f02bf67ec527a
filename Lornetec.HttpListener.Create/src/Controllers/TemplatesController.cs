using System.IO;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>The published templates — what Create fills; its own markup (<c>bundle/rest/start.js</c>) lists and shows them, not the add-on.</summary>
[Route("create/v1/templates")]
[ApiController]
public sealed class TemplatesController : ControllerBase
{
    private readonly TemplateCatalogue _templates;
    private readonly CreateHostContext _host;

    public TemplatesController(TemplateCatalogue templates, CreateHostContext host)
    {
        _templates = templates;
        _host = host;
    }

    /// <summary>
    /// The template by its id, at the version named or else the current one. Or a template out of a library beside the document's, named by its id;
    /// a library that is not here is refused.
    /// </summary>
    private (Template, ITemplateLibrary)? Resolve(string id, int? version, string? libraryId, out IActionResult? refused)
    {
        // Set only when a named library is not here. Every other path leaves it null, so a null
        // result with a null refusal means "not found".
        refused = null;
        if (libraryId is null)
        {
            // Without a libraryId the whole catalogue is searched, and the scope is whichever
            // library holds the template found.
            return (version is { } number ? _templates.Find(id, number) : _templates.Find(id)) is { } template ? (template, _templates.ScopeOf(template)) : null;
        }

        if (_templates.ForDocument(libraryId) is not { } member)
        {
            // An unknown library is a 409 with the catalogue's explanation, kept apart from a
            // template missing inside a known library.
            refused = Conflict(DocumentsController.LibraryNotHere(_templates, libraryId, _host.Settings));
            return null;
        }

        var scope = _templates.In(member);
        // Only the named library is searched, so the same id in another library is never returned.
        return (version is { } pinned ? scope.Find(id, pinned) : scope.Find(id)) is { } found ? (found, scope) : null;
    }

    /// <summary>
    /// The served Id is replaced by the template's Key after the effective clause form is worked
    /// out.
    /// </summary>
    private static Template Wired(Template template, ITemplateLibrary scope) =>
        ClauseForm.Effective(template, scope, null) with { Id = template.Key };

    /// <summary>
    /// Its templates as the add-on fills them — never a clause or companion beneath one of its own, which no managed document names — set side by side
    /// whenever there are several to name (<see cref="ITemplateLibrary.Several"/>).
    /// </summary>
    [HttpGet]
    [ProducesResponseType<TemplateList>(StatusCodes.Status200OK)]
    public ActionResult<TemplateList> List([FromQuery] string? tag = null)
    {
        // Read once, so the per-template library names and the Libraries list agree on whether
        // there are several.
        var several = _templates.Several;
        // Null entries, companion-only templates and clauses are left out, as are templates not
        // matching the tag. The library name is set only when there are several.
        IReadOnlyList<TemplateSummary> templates = [.. _templates.Offered().Where(template => template is not null && !template.CompanionOnly && !template.IsClause && TemplateTags.Has(template, tag))
                .Select(template => new TemplateSummary(
                    template.Key,
                    several ? _templates.MemberOf(template).Name : null,
                    template.Name,
                    template.Description,
                    template.Kind,
                    template.Category,
                    template.Tags,
                    template.Version,
                    template.Fields.Count,
                    ClauseForm.Needs(template, _templates.ScopeOf(template)),
                    template.NeedsNewerCreate,
                    _host.Seeds.NoticeFor(template)))];
        var reading = _templates.Reading;
        var library = LibraryStates.Of(_templates, _host);
        // Null when there is a single library, so a pane shows a list only when there is a choice.
        IReadOnlyList<TemplateLibraryState>? libraries = several
            ? [.. _templates.Members.Select(member => new TemplateLibraryState(member.Key, member.Name, member.Primary, LibraryStates.Of(member, _host)))]
            : null;
        // True only when no owner-tools refusal is returned.
        return Ok(new TemplateList(templates, reading, library, libraries, CanAddTemplates: CreateAccess.OwnerToolsRefusal(_host, _templates) is null));
    }

    /// <summary>
    /// One template — wired from this computer's own set.
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType<Template>(StatusCodes.Status200OK)]
    public IActionResult Get(string id, [FromQuery] string? libraryId = null)
    {
        // The refusal is checked first, so an unknown library answers 409 rather than 404.
        var found = Resolve(id, null, libraryId, out var refused);
        if (refused is not null)
        {
            return refused;
        }

        if (found is not { } resolved)
        {
            return NotFound(new CreateError { Code = "templateNotFound", Message = $"No template '{id}' is published to {_templates.Root}." });
        }

        var (template, scope) = resolved;
        // The cast lets the 409 for a too-new template and the 200 share one type under ??. A
        // template that needs a newer Create is never served.
        return (IActionResult?)TooNew(template) ?? Ok(Wired(template, scope));
    }

    /// <summary>Refused when the template needs a newer Create than this one.</summary>
    internal static ConflictObjectResult? TooNew(Template template) => template.NeedsNewerCreate is { } newer
        ? new ConflictObjectResult(new CreateError { Code = "templateNeedsNewerCreate", Message = newer })
        : null;

    /// <summary>
    /// One template at one of its versions, as this computer has it.
    /// </summary>
    [HttpGet("{id}/versions/{version:int}")]
    [ProducesResponseType<Template>(StatusCodes.Status200OK)]
    public IActionResult GetVersion(string id, int version, [FromQuery] string? libraryId = null)
    {
        var archived = Resolve(id, version, libraryId, out var refused);
        if (archived is { } resolved)
        {
            var (template, scope) = resolved;
            return (IActionResult?)TooNew(template) ?? Ok(Wired(template, scope));
        }

        // A 404 here means the library was known but this version of the template is not held.
        return refused ?? NotFound(new CreateError { Code = "templateVersionNotFound", Message = $"This computer does not have version {version} of '{id}'." });
    }

    /// <summary>
    /// Its slots: the slots found in the Word template (<see cref="FoundSlot"/>), and how they stand against the field set the definition itself
    /// carries (<see cref="Template.Fields"/>).
    /// </summary>
    [HttpGet("{id}/slots")]
    [ProducesResponseType<TemplateSlotsResult>(StatusCodes.Status200OK)]
    public ActionResult<TemplateSlotsResult> GetSlots(string id)
    {
        // Looks only at the current version in the catalogue as a whole. No library or version can
        // be named.
        if (_templates.Find(id) is not { } template)
        {
            return NotFound(new CreateError { Code = "templateNotFound", Message = $"No template '{id}' is published to {_templates.Root}." });
        }

        try
        {
            var found = TemplateSlots.Read(template.WordTemplatePath);
            return Ok(new TemplateSlotsResult(found, TemplateSlots.Reconcile(template, found)));
        }

        // A file in use or locked (IOException/UnauthorizedAccessException), or one that is not readable as a Word document (Unreadable).
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || WordFile.Unreadable(exception))
        {
            // Answered with 422, since the template exists but its Word file cannot be read.
            return UnprocessableEntity(new CreateError { Code = "wordTemplateUnreadable", Message = $"The Word template of '{id}' could not be read as a Word document." });
        }
    }

    /// <summary>Opens its Settings at Start ([docs/opening.md](../../docs/opening.md)).</summary>
    [HttpPost("set-up")]
    [PaneOnly]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public IActionResult SetUp()
    {
        if (_host.App is not { } app)
        {
            // Without the app there is nothing to open, so the request is refused with 409 rather
            // than ignored.
            return Conflict(new CreateError { Code = "settingsUnavailable", Message = "This runs without the Lornetec Create app, so there are no Settings to open." });
        }

        // Same as OpenSettings, but opened at its "start" page.
        app.OpenSettings("start");
        return NoContent();
    }

    /// <summary>Opens the folder its templates are kept in — ready to have some put in, then refreshed ([docs/opening.md](../../docs/opening.md)).</summary>
    [HttpPost("library")]
    [PaneOnly]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public IActionResult OpenLibrary()
    {
        if (_host.App is not { } app)
        {
            return Conflict(new CreateError { Code = "settingsUnavailable", Message = "This runs without the Lornetec Create app, so there is no template library to open." });
        }

        app.OpenTemplateLibrary();
        return NoContent();
    }

    /// <summary>Opens Settings ([docs/opening.md](../../docs/opening.md)).</summary>
    [HttpPost("~/create/v1/settings")]
    [PaneOnly]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public IActionResult OpenSettings()
    {
        if (_host.App is not { } app)
        {
            return Conflict(new CreateError { Code = "settingsUnavailable", Message = "This runs without the Lornetec Create app, so there are no Settings to open." });
        }

        app.OpenSettings();
        return NoContent();
    }

    /// <summary>The owner's own — <see cref="TemplateCatalogue.Refresh"/> — not a request an add-on should ever be able to make of it.</summary>
    [HttpPost("refresh")]
    [PaneOnly]
    [ProducesResponseType<TemplatesRefreshed>(StatusCodes.Status200OK)]
    public ActionResult<TemplatesRefreshed> Refresh()
    {
        _templates.Refresh();
        // This counts everything offered after the reread, including clauses and companions, so it
        // can exceed the number of templates List returns.
        return Ok(new TemplatesRefreshed(_templates.Offered().Count(), _templates.Root));
    }
}

/// <param name="Library">This library, checked against the locations this computer works from (<see cref="LibraryStates.Of(ITemplateLibrary, CreateHostContext)"/>) — how to add a template, named before there is one to fill.</param>
/// <param name="Libraries">Every built-in library <b>only when there is more than one</b> — <em>their</em> states (<see cref="TemplateCatalogue.Members"/>, <see cref="LibraryStates.Of(TemplateCatalogue.Member, CreateHostContext)"/>) — so a pane can name one.</param>
/// <param name="CanAddTemplates">Whether the owner's tools are open to this copy (<see cref="CreateAccess.OwnerToolsRefusal"/> has no refusal).</param>
public sealed record TemplateList(
    IReadOnlyList<TemplateSummary> Templates,
    bool Reading,
    string? Library,
    IReadOnlyList<TemplateLibraryState>? Libraries,
    bool CanAddTemplates = false);
