namespace Lornetec.Licensing;

/// <summary>One reading of the stored licence, as the offline validator found it.</summary>
public sealed record LicenseSnapshot
{
    public required LicenseStatus Status { get; init; }

    public string? Product { get; init; }

    public string? CustomerName { get; init; }

    public DateTime? ExpiresOnUtc { get; init; }

    public bool IsTrial { get; init; }

    public string? LicenseType { get; init; }

    /// <summary>The product key with all but its last group hidden.</summary>
    public string? MaskedProductKey { get; init; }

    public static LicenseSnapshot None { get; } = new() { Status = LicenseStatus.NotActivated };
}
