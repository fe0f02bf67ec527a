using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One clause in the bank, as it is shown in its list of the bank's clauses — without its body,
/// which is fetched separately for the one being looked at.
/// </summary>
[BridgeContract(typeof(IClauseBankRow))]
public sealed record ClauseBankRow
{
    /// <inheritdoc/>
    public required int Key { get; init; }

    /// <inheritdoc/>
    public required string Id { get; init; }

    /// <inheritdoc/>
    public required string Name { get; init; }

    /// <inheritdoc/>
    public string? Category { get; init; }

    /// <inheritdoc/>
    public IReadOnlyList<string> Tags { get; init; }
}
