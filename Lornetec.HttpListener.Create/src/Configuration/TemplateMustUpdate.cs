namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The seed's ask that a template be updated.
/// </summary>
public sealed class TemplateMustUpdate
{
    /// <summary>
    /// Why, in words a reader of the document can act on.
    /// </summary>
    public required string Reason { get; init; }
}
