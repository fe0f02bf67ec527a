namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// One selection an enum field offers: the code recorded and the label shown.
/// </summary>
public sealed class TemplateEnumOption
{
    /// <summary>
    /// The code is the value recorded; the label is only what is shown.
    /// </summary>
    public required string Code { get; init; }
    public required string Label { get; init; }
}
