namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// An answer that need not be gathered any longer: its id, and the version it departs in.
/// </summary>
public sealed class RetiredField
{
    public required string Id { get; init; }
    /// <summary>
    /// Not required like Id, so it is zero when the seed omits it.
    /// </summary>
    public int In { get; init; }
}
