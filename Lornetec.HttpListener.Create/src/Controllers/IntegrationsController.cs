/*
 * Answers GET create/v1/integrations with a list built from the plugins held by the injected
 * CreateExtensions. IntegrationCatalogue.From turns those plugins into entries, and each entry's
 * integration fields are copied into an IntegrationEntry whose status reads either available or
 * comingSoon.
 */
using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Extensibility;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// The integrations Create knows how to reach: every system the directory
/// offers, and whether each one is available yet, in directory order.
/// </summary>
[Route("create/v1/integrations")]
[ApiController]
public sealed class IntegrationsController : ControllerBase
{
    private readonly CreateExtensions _extensions;

    public IntegrationsController(CreateExtensions extensions)
    {
        _extensions = extensions;
    }

    [HttpGet]
    [ProducesResponseType<IntegrationList>(StatusCodes.Status200OK)]
    public ActionResult<IntegrationList> List()
    {
        // Available true maps to "available" and false to "comingSoon". The collection expression
        // materializes the list before it is wrapped, so the order is whatever
        // IntegrationCatalogue.From yields.
        IReadOnlyList<IntegrationEntry> integrations = [.. IntegrationCatalogue.From(_extensions.Plugins)
            .Select(entry => new IntegrationEntry(
                entry.Integration.Id,
                entry.Integration.Kind,
                entry.Integration.Label,
                entry.Integration.Description,
                entry.Available ? "available" : "comingSoon"))];

        return Ok(new IntegrationList(integrations));
    }
}

public sealed record IntegrationList(System.Collections.Generic.IReadOnlyList<IntegrationEntry> Integrations);

public sealed record IntegrationEntry(
    string Id,
    string Kind,
    string Label,
    string Description,
    string Status);
