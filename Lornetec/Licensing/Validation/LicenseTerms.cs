namespace Lornetec.Licensing.Validation;

/// <summary>What a licence says, read from the signed licence text.</summary>
public sealed record LicenseTerms
{
    public string? Product { get; init; }

    public string? CustomerName { get; init; }

    public DateTime? ExpiresOnUtc { get; init; }

    public bool IsTrial { get; init; }

    public string? LicenseType { get; init; }

    public string? ProductKey { get; init; }

    /// <summary>The machine the licence was issued to.</summary>
    public string? Fingerprint { get; init; }
}
