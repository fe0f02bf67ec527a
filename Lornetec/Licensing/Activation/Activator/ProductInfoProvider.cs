namespace Lornetec.Licensing.Activation.Activator;

/// <summary>The running product's <see cref="ProductInfo"/>, set once by the host at start.</summary>
public static class ProductInfoProvider
{
    private static Func<ProductInfo?> _current = () => null;

    /// <summary>Null until the host has called <see cref="Setup"/>.</summary>
    public static ProductInfo? Current => _current();

    public static void Setup(Func<ProductInfo> productInfo) => _current = productInfo;
}
