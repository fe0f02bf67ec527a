/*
 * Supplies the activator's two key sources: the activated key from a configured function, and the
 * first key the policy reader returns for the configured namespace.
 */
namespace Lornetec.Licensing.Activation.ProductKeys;

public sealed class ProductKeyReader : IProductKeyReader
{
    private readonly ProductKeyReaderConfig _config;
    private readonly IProductKeyPolicyReader _policy;

    public ProductKeyReader(ProductKeyReaderConfig config, IProductKeyPolicyReader policy)
    {
        _config = config;
        _policy = policy;
    }

    public string? ActivatedKey()
    {
        string key = _config.GetActivatedProductKeyFunc();
        // Empty or whitespace becomes null, so callers only test for null.
        return string.IsNullOrWhiteSpace(key) ? null : key;
    }

    public string? PolicyKey() => _policy.ReadPolicyKeys(_config.PolicyNamespace).FirstOrDefault();
}
