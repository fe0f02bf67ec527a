/*
 * Checks each request before its action runs: the Origin header is matched against the host's
 * allowed origins, and a mismatch sets a 403 result carrying a CreateError, which stops the action
 * from running.
 */
using System;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// Answers only the pane in Word: a request whose origin is not among the
/// host's allowed origins is refused with 403.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class PaneOnlyAttribute : Attribute, IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        // A request with no Origin header gives an empty string here, which is passed to the check
        // as it is.
        var origin = context.HttpContext.Request.Headers.Origin.ToString();

        if (!CreateOrigins.Allows(
            context.HttpContext.RequestServices.GetRequiredService<CreateHostContext>().AllowedOrigins, origin))
            context.Result = new ObjectResult(new CreateError
            {
                Code = "originRefused",
                Message = "Only the Lornetec Create pane in Word may ask for this.",
            }) { StatusCode = StatusCodes.Status403Forbidden };
    }

    /// <summary>
    /// IActionFilter requires this method; nothing needs doing once the action has run.
    /// </summary>
    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
