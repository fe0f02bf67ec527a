/*
 * Declares private nested records that hold the fields of marking, unmarking, undo, prepare,
 * template-check and draft requests for the partial binding class; each record only carries data.
 */
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Transport;

public sealed partial class CreateLibraryBindings : IDisposable
{
    /// <summary>
    /// Force defaults to false when a caller leaves it out, as in the part records below.
    /// </summary>
    private sealed record UnmarkPlaceRequest(string Id, string Source, string Slot, bool Force = false);

    private sealed record MarkPartRequest(
        string Id, string Source, int First, int Last,
        string Name, string When, string Repeat, bool Force = false);

    private sealed record UnmarkPartRequest(
        string Id, string Source, string RegionId, bool Force = false);

    private sealed record UndoPageEditRequest(string Id);

    /// <summary>
    /// Kind is optional and is null unless given.
    /// </summary>
    private sealed record PrepareRequest(
        string Id, string WordFileBase64, string FileName, string Importer,
        string? Kind = null);

    private sealed record CheckAttachTemplateRequest(string Path);

    /// <summary>
    /// Form is nullable, so a change may carry no template.
    /// </summary>
    private sealed record DraftChange(string Id, Template? Form);
}
