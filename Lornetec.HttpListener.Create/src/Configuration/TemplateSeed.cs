namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// One template in the seed: its <c>Id</c>, <c>Version</c> and declared <c>Fingerprint</c>.
/// </summary>
public sealed record TemplateSeed
{
    /// <summary>
    /// Together with Version this names one published revision of the template.
    /// </summary>
    public required string Id { get; init; }
    public required int Version { get; init; }
    public required string Fingerprint { get; init; }
}
