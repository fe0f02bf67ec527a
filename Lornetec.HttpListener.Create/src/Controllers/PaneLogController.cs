using System;
using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>The entries the pane asks the log to keep.</summary>
public sealed class PaneLogRequest
{
    /// <summary>At most <see cref="PaneLogController.EntriesLimit"/> of them are kept a post.</summary>
    public IReadOnlyList<PaneLogRequestEntry> Entries { get; init; } = [];
}

/// <summary>What the pane saw: where, and what it said.</summary>
public sealed class PaneLogRequestEntry
{
    /// <summary>When; null when the pane has no clock to hand.</summary>
    public DateTimeOffset? At { get; init; }

    /// <summary>How serious it was.</summary>
    public string? Level { get; init; }

    /// <summary>Where it happened.</summary>
    public string? Source { get; init; }

    /// <summary>What the pane saw.</summary>
    public string? Message { get; init; }
}

/// <summary>
/// The pane's own log, kept where the person can read it without Word.
/// </summary>
[ApiController]
[Route("create/v1/pane-log")]
[PaneOnly]
public sealed class PaneLogController(CreateHostContext host) : ControllerBase
{
    /// <summary>Every post's ceiling.</summary>
    public const int EntriesLimit = 50;

    /// <summary>The pane's entries are kept.</summary>
    /// <response code="204">Kept.</response>
    [HttpPost]
    [ProducesResponseType(204)]
    public IActionResult Add(PaneLogRequest request)
    {
        // Of 60 posted entries, the first 50 are kept and the rest are dropped without notice. A
        // missing time is stamped with the host clock on arrival. Missing text is stored as empty
        // strings.
        foreach (var entry in request.Entries.Take(EntriesLimit))
            host.PaneLog.Add(new PaneLogEntry(
                entry.At ?? host.Clock.GetUtcNow(),
                entry.Level ?? string.Empty,
                entry.Source ?? string.Empty,
                entry.Message ?? string.Empty));
        // This is 204 even when entries were dropped or none were sent.
        return NoContent();
    }
}
