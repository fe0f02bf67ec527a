/*
 * Declares immutable private records nested in CreateLibraryBindings that carry request and
 * reference values. Being C# records, they compare by value and support with-expressions, and
 * several give a trailing flag a false default so callers may omit it.
 */
using System;
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Transport;

public sealed partial class CreateLibraryBindings : IDisposable
{
    private sealed partial record ThumbnailFile(string PngBase64);

    private sealed record DraftThumbnailRef(string Id, bool Small, bool Now = false);

    private sealed record DraftPagesRef(string Id, int Count);

    private sealed record DraftLayoutRef(string Id, bool Raw = false);

    private sealed record LayoutPagesRef(string LayoutId, int From, int Count);

    private sealed record DocIdPreviewRequest(string Format, string Placement, string Style, string TemplateId);

    private sealed record ClauseInTemplateRequest(string ClauseId, string HostId);

    /// <summary>
    /// The two lists are typed as read-only interfaces, so this record exposes no way to add items.
    /// Record equality compares them with their default Equals, not element by element.
    /// </summary>
    private sealed record HouseStylePreviewRequest(
        string Culture,
        IReadOnlyList<PlaceholderMarks> Placeholders,
        IReadOnlyList<string> GuidanceStyles,
        string TemplateId);

    private sealed partial record MarkPlaceRequest(
        string Id,
        string Source,
        int Paragraph,
        int Start,
        string Words,
        string FieldId,
        string Label,
        bool Force = false);
}
