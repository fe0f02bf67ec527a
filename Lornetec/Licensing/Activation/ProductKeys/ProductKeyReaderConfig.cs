namespace Lornetec.Licensing.Activation.ProductKeys;

public sealed class ProductKeyReaderConfig
{
    /// <summary>Reads the key last activated; empty when there is none.</summary>
    public required Func<string> GetActivatedProductKeyFunc { get; init; }

    /// <summary>The policy namespace policy keys are read under.</summary>
    public required string PolicyNamespace { get; init; }
}
