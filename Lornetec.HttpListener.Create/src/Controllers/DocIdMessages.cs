namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>Whether document ids are switched on.</summary>
public sealed record DocIdStatus(bool On);

/// <summary>A request for a document id at an address, optionally tied to a matter, template and library.</summary>
public sealed record DocIdRequest(
    string Address,
    string? MatterId = null,
    string? TemplateId = null,
    string? LibraryId = null);
