/*
 * Immutable record wrapping a required, read-only list of ClauseBankDrafted rows; its
 * BridgeContract attribute names IClauseBankImported.
 */
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

[BridgeContract(typeof(IClauseBankImported))]
public sealed record ClauseBankImported
{
    public required IReadOnlyList<ClauseBankDrafted> Rows { get; init; }
}
