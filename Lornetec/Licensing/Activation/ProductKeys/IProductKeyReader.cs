namespace Lornetec.Licensing.Activation.ProductKeys;

/// <summary>The keys the activator may use: the one activated, and the one the policy provisions.</summary>
public interface IProductKeyReader
{
    /// <summary>The key last activated, or null.</summary>
    string? ActivatedKey();

    /// <summary>The first key the policy provisions, or null.</summary>
    string? PolicyKey();
}
