namespace Lornetec.Licensing.Activation.ProductKeys;

/// <summary>Reads the product keys the firm's policy provisions.</summary>
public interface IProductKeyPolicyReader
{
    /// <summary>The non-empty keys under the policy namespace <paramref name="policyNamespace"/>.</summary>
    IEnumerable<string> ReadPolicyKeys(string policyNamespace);
}
