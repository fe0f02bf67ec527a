using System;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// The owner's tools' edge gate. When the host's access rules
/// refuse the owner's tools, the action is answered with 403 and the refusal. It is
/// applied to individual actions or controllers rather than as a blanket filter.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class OwnerToolsAttribute : Attribute, IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        // Attributes are created without dependency injection, so the host context is resolved
        // from the request's services each time.
        var host = context.HttpContext.RequestServices.GetRequiredService<CreateHostContext>();
        // Setting Result short-circuits the pipeline, so the action never runs. A null refusal
        // lets the request through untouched.
        if (CreateAccess.OwnerToolsRefusal(host) is { } error)
        {
            context.Result = new ObjectResult(error) { StatusCode = StatusCodes.Status403Forbidden };
        }
    }

    /// <summary>
    /// Nothing to do after the action. The gate acts only before it.
    /// </summary>
    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
