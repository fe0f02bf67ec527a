namespace Lornetec.WebFrame.Abstractions;

/// <summary>
/// Marks a .NET type as what crosses the bridge to a window's page in the shape of the page's
/// contract (the generated interface named here), so the two are kept in step.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class BridgeContractAttribute : Attribute
{
    public BridgeContractAttribute(Type contract)
    {
        Contract = contract;
    }

    /// <summary>The contract interface the type answers to.</summary>
    public Type Contract { get; }
}
