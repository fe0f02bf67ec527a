namespace Lornetec.Licensing.Activation.Activator;

/// <summary>What a renewal came to.</summary>
public enum LicenseRenewalOutcome
{
    NotDue,

    /// <summary>There is no key to renew with.</summary>
    NoKey,

    Renewed,

    /// <summary>The server gave no licence.</summary>
    Failed,
}

public sealed record LicenseRenewalResult(LicenseRenewalOutcome Outcome);
