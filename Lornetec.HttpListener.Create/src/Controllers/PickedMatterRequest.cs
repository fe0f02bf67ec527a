namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// A matter picked in the shelf's Matters list.
/// </summary>
/// <param name="Id">The matter's API id.</param>
public sealed record PickedMatterRequest(string Id);

/// <summary>
/// The recent trail's listing: the documents it holds, plus the ids of their templates
/// and matters.
/// </summary>
/// <param name="TemplateIds">Ids of every template the trail holds.</param>
/// <param name="MatterIds">Ids of every matter the trail holds.</param>
/// <param name="Documents">The documents on the trail.</param>
public sealed record RecentWork(
    IReadOnlyList<string> TemplateIds,
    IReadOnlyList<string> MatterIds,
    IReadOnlyList<RecentDocument> Documents);

/// <summary>
/// One document on the recent trail.
/// </summary>
/// <param name="DocId">API id of the document record.</param>
/// <param name="TemplateId">API id of its template.</param>
/// <param name="TemplateVersion">The template version it was made against.</param>
/// <param name="Name">Document name as stored.</param>
/// <param name="FiledTo">Where the document was last filed, if anywhere.</param>
/// <param name="FiledUrl">The URL of the filed file, if any.</param>
/// <param name="OpensInWord">Whether Word can open the document.</param>
/// <param name="CreatedOn">When this document was created.</param>
/// <param name="UsedOn">When this document was last used.</param>
public sealed record RecentDocument(
    string DocId,
    string TemplateId,
    int TemplateVersion,
    string Name,
    string? FiledTo,
    string? FiledUrl,
    bool OpensInWord,
    DateTimeOffset CreatedOn,
    DateTimeOffset UsedOn);

/// <summary>
/// The answer to a clear of the trail.
/// </summary>
/// <param name="Removed">How many trail records the clear removed.</param>
public sealed record RecentCleared(int Removed);

/// <summary>
/// The answer to a copy-into-Word call.
/// </summary>
/// <param name="Open">Whether Word was asked to open the file at once.</param>
public sealed record FiledCopyInWord(bool Open);
