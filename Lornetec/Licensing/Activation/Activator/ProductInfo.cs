namespace Lornetec.Licensing.Activation.Activator;

/// <summary>The running product, as the licence server and the licence pages need it.</summary>
public sealed class ProductInfo
{
    public required string ProductId { get; init; }

    /// <summary>The end-user agreement.</summary>
    public string? EuaUrl { get; init; }

    /// <summary>Where a licence is bought.</summary>
    public string? ObtainUrl { get; init; }

    /// <summary>How long a trial the server is asked for.</summary>
    public int TrialLengthDays { get; init; }
}
