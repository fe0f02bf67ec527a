using System;
using System.Linq;
using System.Reflection;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// The process's own health and version: liveness, the offered template count, licence state and
/// any update that is ready to install.
/// </summary>
[Route("health/v1")]
[ApiController]
public sealed class HealthController : ControllerBase
{
    /// <summary>
    /// The health protocol version this port serves.
    /// </summary>
    public const int ProtocolVersion = 1;

    /// <summary>The running product version, from the assembly's <c>InformationalVersion</c>, falling
    /// back to its version number.</summary>
    private static readonly string Version = ReadVersion();

    private readonly ITemplateLibrary _templates;
    /// <summary>
    /// _host.Updates may be null, and the status then reports no pending update.
    /// </summary>
    private readonly CreateHostContext _host;

    public HealthController(ITemplateLibrary templates, CreateHostContext host)
    {
        _templates = templates;
        _host = host;
    }

    /// <summary>Live reporting on this process.</summary>
    [HttpGet("status")]
    [ProducesResponseType<HealthStatus>(StatusCodes.Status200OK)]
    public ActionResult<HealthStatus> GetStatus()
    {
        // A request carrying an allowed origin is noted on the pane.
        if (CreateOrigins.Allows(_host.AllowedOrigins, Request.Headers.Origin.ToString()) && Request.Headers.Origin.Count > 0)
        {
            // The header count check means a request sent with no Origin is never noted, whatever
            // Allows returns for it.
            _host.Pane.Note();
        }

        // Count is the offered surface: only the templates the catalogue offers are counted.
        return Ok(new HealthStatus(
            Status: "healthy",
            Product: "create",
            Version: Version,
            DesktopVersion: _host.HostVersion,
            ProtocolVersion: ProtocolVersion,
            TemplateCount: TemplateCatalogue.Of(_templates).Offered().Count(),
            LibraryReading: _templates.Reading,
            Licensed: _host.Licence.Status.Licensed,
            Initializing: _host.Licence.Initializing,
            // The preview signal. Driectly sourced off Licence.
            Preview: _host.Licence.Status.Preview,
            UpdateReady: _host.Updates?.Status is { Stage: Services.UpdateStage.Ready } status
                ? status.AvailableVersion
                : null));
    }

    /// <summary>
    /// Read once into a static field, so every status call reports the same string for the life of
    /// the process.
    /// </summary>
    private static string ReadVersion()
    {
        var assembly = typeof(HealthController).Assembly;
        // The informational version comes first because it can carry more than the numeric
        // version. If neither is present, 0.0.0 keeps Version from ever being null.
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
    }
}
