using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>Answer to restart-to-update.</summary>
public sealed record UpdateRestart(bool Restarting);

/// <summary>
/// The auto-updater's one client action.
/// </summary>
[ApiController]
[Route("create/v1/update")]
public sealed class UpdateController : ControllerBase
{
    private readonly CreateHostContext _host;

    public UpdateController(CreateHostContext host) => _host = host;

    /// <summary>
    /// Restart into the downloaded build (the designer's "Restart now"). Only acts when
    /// one is actually staged — otherwise it answers <c>restarting: false</c>.
    /// </summary>
    [HttpPost("restart")]
    [PaneOnly]
    [ProducesResponseType<UpdateRestart>(200)]
    public ActionResult<UpdateRestart> Restart()
    {
        // With no update service, Updates is null, so stage is null and the answer is false.
        var stage = _host.Updates?.Status.Stage;
        // A Ready stage and an app to restart are both required; anything else answers false
        // rather than an error.
        if (stage != Services.UpdateStage.Ready || _host.App is null)
            return Ok(new UpdateRestart(false));
        _host.App.RestartToUpdate();
        return Ok(new UpdateRestart(true));
    }
}
