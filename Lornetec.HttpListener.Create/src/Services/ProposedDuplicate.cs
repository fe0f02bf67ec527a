using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A clause in the bank this one seems to say the same thing as.
/// </summary>
[BridgeContract(typeof(IProposedDuplicate))]
public sealed record ProposedDuplicate
{
    /// <inheritdoc/>
    public required string Id { get; init; }

    /// <inheritdoc/>
    public required string Name { get; init; }

    /// <inheritdoc/>
    public required double Similarity { get; init; }

    /// <inheritdoc/>
    public bool InThisFile { get; init; }
}
