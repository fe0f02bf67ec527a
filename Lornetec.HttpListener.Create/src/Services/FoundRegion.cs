namespace Lornetec.HttpListener.Create.Services;

/// <summary>A region a template marks for a clause's content to stand in, and where it sits.</summary>
public sealed record FoundRegion
{
    /// <summary>The template the region's tag names.</summary>
    public required string TemplateId { get; init; }

    /// <summary>The region's path within that template.</summary>
    public required string Path { get; init; }

    /// <summary>In the body story and outside any text box.</summary>
    public bool InBody { get; init; }

    /// <summary>A block-level content control rather than one inside a paragraph.</summary>
    public bool Block { get; init; }

    public bool InCell { get; init; }

    /// <summary>The regions this one stands within, outermost first.</summary>
    public IReadOnlyList<string> Within { get; init; } = [];
}
