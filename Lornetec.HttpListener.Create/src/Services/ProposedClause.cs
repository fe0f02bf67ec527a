using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One clause a file was read as containing, before anything has been saved.
/// </summary>
[BridgeContract(typeof(IProposedClause))]
public sealed record ProposedClause
{
    /// <inheritdoc/>
    public required int Key { get; init; }

    /// <inheritdoc/>
    public required string Id { get; init; }

    /// <inheritdoc/>
    public required string Name { get; init; }

    /// <inheritdoc/>
    public string? Description { get; init; }

    /// <inheritdoc/>
    public string? Category { get; init; }

    /// <inheritdoc/>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <inheritdoc/>
    public required string Preview { get; init; }

    /// <inheritdoc/>
    public IReadOnlyList<string> Questions { get; init; } = [];

    /// <inheritdoc/>
    public IReadOnlyList<string> Changes { get; init; } = [];

    /// <inheritdoc/>
    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <inheritdoc/>
    public ProposedDuplicate? Duplicate { get; init; }
}
