namespace Lornetec.HttpListener.Create.Models;

/// <summary>A draft a library holds for review, as the owner tools reads it.</summary>
public sealed record LibraryDraft
{
    /// <summary>
    /// Every member is required, so no draft can be built with one left unset.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string By { get; init; }
    public required DateTimeOffset At { get; init; }
}
