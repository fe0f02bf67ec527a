namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A paragraph or list style a document offers, named the way Microsoft Word names it. It
/// keeps the style's identifier and nothing else about how the style is written.
/// </summary>
public sealed record WordStyle
{
    /// <summary>
    /// The identifier the document refers to the style by; display names repeat across
    /// templates, but this does not.
    /// </summary>
    public required string StyleId { get; init; }

    /// <summary>The name Microsoft Word shows for the style.</summary>
    public required string Name { get; init; }

    /// <summary>Whether the style formats paragraphs or is a list style.</summary>
    /// <remarks>
    /// Read from the style's own type rather than from its name.
    /// </remarks>
    public required string Kind { get; init; }

    /// <summary>
    /// Whether a paragraph written with the style carries a list number: the style is a list
    /// style, or it or a style it is based on has numbering properties of its own.
    /// </summary>
    public bool Numbered { get; init; }

    /// <summary>
    /// The outline level the style or a style it is based on sets, or null when none is set
    /// or the level is that of body text.
    /// </summary>
    public int? OutlineLevel { get; init; }
}
