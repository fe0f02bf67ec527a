namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Where a recorded answer's value lands: the source it comes from, and the path to the value
/// within its entity.
/// </summary>
public sealed class TemplateBinding
{
    /// <summary>
    /// Both parts are required: a binding always names a source and a path together.
    /// </summary>
    public required string SourceId { get; init; }

    public required string EntityPath { get; init; }
}
