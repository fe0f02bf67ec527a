using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// The set of starred templates the page sends back to be saved in full.
/// </summary>
public sealed class FavouritesRequest
{
    /// <summary>The template Ids the picker has starred.</summary>
    public IReadOnlyList<string>? TemplateIds { get; init; }
}

/// <summary>
/// The starred templates, read and saved in full rather than changed one at a time.
/// </summary>
[Route("create/v1/favourites")]
[ApiController]
public sealed class FavouritesController : ControllerBase
{
    private readonly FavouriteStore _favourites;

    public FavouritesController(FavouriteStore favourites)
    {
        _favourites = favourites;
    }

    /// <summary>The templates starred on this computer.</summary>
    [HttpGet]
    [ProducesResponseType<Favourites>(StatusCodes.Status200OK)]
    public ActionResult<Favourites> List()
    {
        return Ok(new Favourites(_favourites.List()));
    }

    /// <summary>Keeps exactly this set starred, and answers with what was kept.</summary>
    [HttpPut]
    [ProducesResponseType<Favourites>(StatusCodes.Status200OK)]
    public ActionResult<Favourites> Replace([FromBody] FavouritesRequest request)
    {
        // An absent templateIds is refused rather than read as empty. The whole set is replaced,
        // so an empty list is a real request that clears every star, and a missing field must not
        // be taken for one.
        if (request.TemplateIds is null)
        {
            return BadRequest(new CreateError
            {
                Code = "favouritesInvalid",
                Message = "Send the starred template ids as templateIds."
            });
        }

        // A failed write means the star the user asked for was not kept, so the answer says so
        // rather than leaving the client to time out.
        try
        {
            // The answer carries what Save returns rather than echoing the request, so the page
            // shows the set as it was actually kept.
            return Ok(new Favourites(_favourites.Save(request.TemplateIds)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only file write failures are turned into this answer. Any other exception is left to
            // the framework's own error handling.
            return StatusCode(StatusCodes.Status500InternalServerError, new CreateError
            {
                Code = "favouritesNotSaved",
                Message = "The star could not be kept on this computer. Try again."
            });
        }
    }
}
