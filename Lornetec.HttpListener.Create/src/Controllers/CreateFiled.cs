/*
 * Plain data types: a filed result that can carry a stamp, a request and reply about old stamps in
 * a base64 document, and a list of earlier documents with a chosen one.
 */
using Lornetec.HttpListener.Create.Services;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

public sealed record FiledWire(
    string Label, int Version, string WebUrl, string Notice, string Locator,
    string Connection, bool ReopensInWord = false, DocIdStampWire Stamp = null);

/// <summary>
/// OldStamps falls back to "leave" when no value is given.
/// </summary>
public sealed record DocIdStampWire(
    string Text, IReadOnlyDictionary<string, string> Properties,
    bool InFiledCopy, string Placement, string Style, string OldStamps = "leave");

public sealed class OldStampsRequest
{
    /// <summary>
    /// Being required, every object initializer must set this, so a request cannot be built without
    /// the document content.
    /// </summary>
    public required string DocxBase64 { get; init; }
    public string Placement { get; init; }
}

public sealed record OldStampsWire(IReadOnlyList<OldStampPart> Parts);

public sealed record EarlierDocumentList(
    IReadOnlyList<EarlierDocument> Documents, string ChooseFrom = null);

public sealed record ChosenEarlier(string Name, IReadOnlyDictionary<string, string> Answers);

public sealed record EarlierDocument(
    string DocId, string TemplateId, string SupersededBy, string Name, string FiledTo,
    DateTimeOffset CreatedOn, string MatterId, string MatterNumber, string ClientName);
