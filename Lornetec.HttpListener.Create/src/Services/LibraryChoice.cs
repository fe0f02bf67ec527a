/*
 * A plain immutable record describing one Library to the bridge; Key and Name must always be set.
 */
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>One configured Library.</summary>
[BridgeContract(typeof(ILibraryChoice))]
public sealed record LibraryChoice
{
    public required string Key { get; init; }

    public required string Name { get; init; }

    public bool Primary { get; init; }

    public string? Location { get; init; }

    public string? Refused { get; init; }
}
