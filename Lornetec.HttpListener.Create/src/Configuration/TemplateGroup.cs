namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The library's own grouping, carried into the seed verbatim.
/// </summary>
public sealed class TemplateGroup
{
    /// <summary>
    /// Kept exactly as the library spells it, carried into the seed unchanged.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }
}
