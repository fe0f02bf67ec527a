/*
 * Holds the body that DocumentPart serializes as JSON inside its document element and reads back
 * from XML or chunks. Required members must be given when a part is built, while the nullable maps
 * may be absent from stored JSON.
 */
using System.Text.Json.Serialization;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The body of a document part: which template produced the document, the answers given, and
/// every effect the fill made on it.
/// </summary>
public sealed record DocumentPartContent
{
    /// <summary>
    /// ToXml always overwrites this with the current format, and Parse sets 1 when it reads a v1
    /// legacy element.
    /// </summary>
    public int Format { get; init; } = DocumentPart.Format;

    public required string DocId { get; init; }

    public required string TemplateId { get; init; }

    public required int TemplateVersion { get; init; }

    public string? LibraryId { get; init; }

    public string? FirmId { get; init; }

    public string? MatterId { get; init; }

    public required IReadOnlyDictionary<string, PartAnswer> Answers { get; init; }

    /// <summary>
    /// Not serialized; it is recomputed from Answers on each read, so it is never stored in the
    /// part.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> Values => PartAnswers.Values(Answers);

    public required IReadOnlyDictionary<string, string> Filled { get; init; }

    public IReadOnlyDictionary<string, string>? Regions { get; init; }

    public IReadOnlyDictionary<string, string>? RegionsMade { get; init; }

    public IReadOnlyDictionary<string, AnchorPlacement>? Anchors { get; init; }

    public IReadOnlyDictionary<string, int>? Clauses { get; init; }

    public IReadOnlyDictionary<string, string>? KeptEdits { get; init; }

    public string? Kept { get; init; }
}
