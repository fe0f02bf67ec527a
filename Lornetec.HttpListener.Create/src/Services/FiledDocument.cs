using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>One filed copy of a document.</summary>
public sealed class FiledDocument
{
    /// <summary>What the badge shows: the firm's own label.</summary>
    public required string Label { get; init; }

    /// <summary>The version that was filed.</summary>
    public required int Version { get; init; }

    /// <summary>Opens the copy on the web; null when nothing shows it on the web (a desktop file).</summary>
    public string? WebUrl { get; init; }

    /// <summary>Opens the copy in the matching native app.</summary>
    public required string Locator { get; init; }

    /// <summary>How it opens in Word for the web, set when that works (null where it does not).</summary>
    public string? Connection { get; init; }

    /// <summary>The place the copy is shown when the file did not reopen here.</summary>
    public string? Fallback { get; init; }

    /// <summary>An honest note to show on the card.</summary>
    public string? Notice { get; init; }

    /// <summary>
    /// Whether the copy opened again in Word checked out on top of the file that was sent, so
    /// the organiser can keep saving that copy in place.
    /// </summary>
    public bool ReopensInWord { get; init; }

    /// <summary>The Lornetec ID this filing wrote into the document, when the firm has one.</summary>
    public DocIdParts? DocId { get; set; }

    /// <summary>Whether this copy had the Lornetec ID written into it.</summary>
    public bool Stamped { get; init; }
}
