namespace Lornetec.Licensing;

/// <summary>What the offline check made of the stored licence.</summary>
public enum LicenseStatus
{
    /// <summary>No licence is stored.</summary>
    NotActivated,

    /// <summary>A licence is stored but its signature, product or machine does not check out.</summary>
    Invalid,

    /// <summary>A genuine licence whose end date has passed.</summary>
    Expired,

    Valid,
}
