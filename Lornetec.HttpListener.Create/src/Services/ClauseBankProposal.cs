using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What a reader found across a whole file. Returned unsaved, so there is something to work with
/// when the clauses are not already spelled out.
/// </summary>
[BridgeContract(typeof(IClauseBankProposal))]
public sealed record ClauseBankProposal
{
    /// <inheritdoc/>
    public required string Reader { get; init; }

    /// <inheritdoc/>
    public required IReadOnlyList<ProposedClause> Clauses { get; init; }

    /// <inheritdoc/>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <inheritdoc/>
    public IReadOnlyList<int> HeadingLevels { get; init; } = [];
}
