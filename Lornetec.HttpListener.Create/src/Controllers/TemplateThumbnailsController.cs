using System;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// A template's rendered first page as PNG — the designer's grid shows these instead of a
/// name tile.
/// <para>
/// Served per <b>version</b> with private caching for a day. No thumbnail file → 204, and
/// the card keeps its letter tile. <c>size=small</c> is the grid tile rendition; the
/// default is the full thumbnail.</para>
/// </summary>
[ApiController]
[Route("create/v1/templates/{id}/versions/{version:int}/thumbnail")]
public sealed class TemplateThumbnailsController : ControllerBase
{
    private readonly TemplateCatalogue _templates;

    public TemplateThumbnailsController(TemplateCatalogue templates) => _templates = templates;

    [HttpGet]
    [ProducesResponseType(typeof(byte[]), StatusCodes.Status200OK, "image/png")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public IActionResult Get(string id, int version, [FromQuery] string size = null)
    {
        // Any size other than "small", in any case and including none, selects the full thumbnail.
        var small = string.Equals(size, "small", StringComparison.OrdinalIgnoreCase);
        var template = _templates.Find(id, version);
        // An unknown id or version is a 404 with an error body, while 204 below means the version
        // exists but has no image.
        if (template is null)
            return NotFound(new CreateError
            {
                Code = "templateVersionNotFound",
                Message = $"This computer does not have version {version} of '{id}'.",
            });
        var path = TemplateThumbnails.PathOf(template, small);
        // The cache header is set only when a file is served, so a 204 carries no day-long
        // caching.
        if (!System.IO.File.Exists(path)) return NoContent();
        // The URL is version-bound, so a day of private caching is safe.
        Response.Headers.CacheControl = "private, max-age=86400";
        return PhysicalFile(path, "image/png");
    }
}
