using Lornetec.HttpListener.Create.Sources;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Telemetry;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>What the pane learned, that no push could reveal — a switcher's choice, a mode arriving late ([docs/telemetry.md](../../docs/telemetry.md)).</summary>
public sealed class PaneTelemetryRequest
{
    public required string Name { get; init; }

    /// <summary>
    /// Defaults to empty, so a request without properties records the event with no values rather
    /// than failing.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> Properties { get; init; } = new Dictionary<string, JsonElement>();
}

/// <summary>A pane failure, forwarded. The content is the pane's words: whatever Word raised, unfiltered.</summary>
public sealed class PaneErrorRequest
{
    public string? Stage { get; init; }
    public string? Type { get; init; }

    /// <summary>
    /// Defaults to empty, so a report naming no components is still forwarded.
    /// </summary>
    public IReadOnlyList<string> Components { get; init; } = Array.Empty<string>();
}

[Route("create/v1/telemetry")]
[ApiController]
[PaneOnly]
public sealed class TelemetryController : ControllerBase
{
    private readonly CreateHostContext _host;
    private readonly TemplateCatalogue _templates;

    public TelemetryController(CreateHostContext host, TemplateCatalogue templates)
    {
        _host = host;
        _templates = templates;
    }

    /// <summary>An action the pane performed — attributed to it, kept apart from host behaviour.</summary>
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public IActionResult Track(PaneTelemetryRequest request)
    {
        // Unknown or unexpected: decided here, against a closed set, so a newer pane is ignored rather than fitting.
        if (TelemetryCatalogue.ByName.TryGetValue(request.Name, out var spec) && spec.FromPane)
        {
            // Recorded only when the name is in the catalogue and marked as coming from the pane.
            // Otherwise it is dropped without error.
            _host.Telemetry.TrackFromPane(new TelemetryEvent(spec.Name, Values(spec, request.Properties, _templates)));
        }

        // The answer is 204 whether or not anything was recorded, so the pane cannot tell an
        // accepted name from an ignored one.
        return NoContent();
    }

    /// <summary>A failure inside the host's markup (bundle/rest/*.js) — reported where it happens, only if it did.</summary>
    [HttpPost("error")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public IActionResult Error(PaneErrorRequest request)
    {
        _host.Telemetry.TrackPaneError(request.Stage, request.Type, request.Components);
        return NoContent();
    }

    /// <summary>
    /// The declared properties, type-checked as they are read, so an undeclared or malformed one contributes nothing.
    /// </summary>
    internal static Dictionary<string, object?> Values(TelemetryEventSpec spec, IReadOnlyDictionary<string, JsonElement> properties, string? libraryId) =>
        Values(spec, properties, id => DocumentsController.TemplatePseudonym(libraryId, id));

    /// <summary>
    /// The same, with each template pseudonymised under the library that holds it, so its telemetry carries a library's own id.
    /// </summary>
    internal static Dictionary<string, object?> Values(TelemetryEventSpec spec, IReadOnlyDictionary<string, JsonElement> properties, TemplateCatalogue templates) =>
        Values(spec, properties, key => TemplatePseudonym(templates, key));

    /// <summary>
    /// The two overloads share this body. They differ only in how "template" and "clause" values
    /// are pseudonymised.
    /// </summary>
    private static Dictionary<string, object?> Values(TelemetryEventSpec spec, IReadOnlyDictionary<string, JsonElement> properties, Func<string, Pseudonym?> template)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Walks the declared properties, not the received ones, so an undeclared key in the
        // request never reaches the result.
        foreach (var property in spec.Properties)
        {
            if (!properties.TryGetValue(property.Name, out var element))
            {
                // An absent property leaves no key at all. A malformed one is still stored, as
                // null.
                continue;
            }

            // A kind that does not match the JSON value stores null. A number that is fractional
            // or outside the Int64 range, such as 2.5, also stores null.
            values[property.Name] = (property.Kind, element.ValueKind) switch
            {
                (TelemetryKind.Choice or TelemetryKind.Version, JsonValueKind.String) => element.GetString(),
                (TelemetryKind.Count or TelemetryKind.Bucket or TelemetryKind.Duration, JsonValueKind.Number) => element.TryGetInt64(out var number) ? number : null,
                (TelemetryKind.Flag, JsonValueKind.True or JsonValueKind.False) => element.GetBoolean(),
                (TelemetryKind.Pseudonym, JsonValueKind.String) when property.Name is "template" or "clause" =>
                    template(element.GetString()!),
                (TelemetryKind.Pseudonym, JsonValueKind.String) => Pseudonym.Of(element.GetString()!),
                _ => null,
            };
        }

        return values;
    }

    /// <summary>
    /// One of this library's templates — named as the host emits it, <c>id#version</c> (pinned) or bare (tracks the template) — pseudonymised under its own
    /// library, so the pane's report names this template in the same way the host's own events do. A name this library does not hold — reported by a host of
    /// another version, sharing it — is pseudonymised as the host would have, so the two report the same template the same way.
    /// </summary>
    private static Pseudonym? TemplatePseudonym(TemplateCatalogue templates, string key)
    {
        if (key is null)
        {
            return null;
        }

        var (id, pinned) = TemplateKey.Parse(key);
        // A pinned part that no library answers to falls back to the primary library.
        var pane = (templates.ByKey(pinned) ?? templates.Primary).Templates;
        var library = pane.Identity?.LibraryId.ToString();

        // If pinned names a library held here, only the bare id is pseudonymised. If it names
        // none, the whole key is pseudonymised under the primary library's id.
        return DocumentsController.TemplatePseudonym(library, pinned is null || templates.ByKey(pinned) is not null ? id : key);
    }
}
