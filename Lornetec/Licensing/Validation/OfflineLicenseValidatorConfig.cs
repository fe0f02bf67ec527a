namespace Lornetec.Licensing.Validation;

/// <summary>What the offline validator accepts.</summary>
public sealed class OfflineLicenseValidatorConfig
{
    /// <summary>Whether a licence for the named product counts for this program.</summary>
    public Func<string, bool> IsValidProduct { get; init; } = _ => false;
}
