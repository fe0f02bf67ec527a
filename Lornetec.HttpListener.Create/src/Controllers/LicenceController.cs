/*
 * Serves two routes over the injected ICreateLicence. GET status returns its current Status with
 * 200. POST activate checks the product key, awaits ActivateAsync, and maps the result to 200 with
 * the new status or to 422 with a CreateError.
 */
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// The owner's licence face: what the firm holds, plus the activation paste.
/// The status is a read of the licence's current state. Activation goes through the
/// licence's own service.
/// </summary>
[Route("create/v1/license")]
[ApiController]
public sealed class LicenceController : ControllerBase
{
    private readonly ICreateLicence _licence;

    public LicenceController(ICreateLicence licence)
    {
        _licence = licence;
    }

    [HttpGet("status")]
    [ProducesResponseType<CreateLicenceStatus>(StatusCodes.Status200OK)]
    public ActionResult<CreateLicenceStatus> Status() => Ok(_licence.Status);

    [HttpPost("activate")]
    [ProducesResponseType<CreateLicenceStatus>(StatusCodes.Status200OK)]
    public async Task<ActionResult<CreateLicenceStatus>> Activate(ActivateRequest request)
    {
        // A null, empty or whitespace-only key is refused with 400 before the licence service is
        // called, so ActivateAsync never sees a blank key.
        if (string.IsNullOrWhiteSpace(request.ProductKey))
        {
            return BadRequest(new CreateError
            {
                Code = "productKeyMissing",
                Message = "Type the product key your firm was given.",
            });
        }

        var result = await _licence.ActivateAsync(request.ProductKey).ConfigureAwait(false);
        // On failure the error code is passed through as given, and a null error message falls
        // back to a default sentence.
        return result.Success
            ? Ok(result.Status)
            : UnprocessableEntity(new CreateError
            {
                Code = result.ErrorCode,
                Message = result.ErrorMessage ?? "The product key was not accepted.",
            });
    }
}

public sealed class ActivateRequest
{
    public string? ProductKey { get; init; }
}
