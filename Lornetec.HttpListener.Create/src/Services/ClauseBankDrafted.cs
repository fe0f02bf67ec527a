/*
 * Immutable record for one clause row; Key, Id and Drafted must be set when it is created, while
 * Problem, Error and Code may stay null.
 */
using System.Diagnostics.CodeAnalysis;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

[BridgeContract(typeof(IClauseBankDrafted))]
public sealed record ClauseBankDrafted
{
    public required int Key { get; init; }
    public required string Id { get; init; }
    public required bool Drafted { get; init; }
    public string? Problem { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
}
