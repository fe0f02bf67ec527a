namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// What this version of the template takes out.
/// </summary>
public sealed class TemplateRetired
{
    /// <summary>
    /// Answers no longer required.
    /// </summary>
    public IReadOnlyList<RetiredField> Fields { get; init; } = [];

    /// <summary>
    /// Slots taken out of the template.
    /// </summary>
    public IReadOnlyList<string> Slots { get; init; } = [];

    /// <summary>
    /// Regions of the template taken out.
    /// </summary>
    public IReadOnlyList<string> Regions { get; init; } = [];
}
