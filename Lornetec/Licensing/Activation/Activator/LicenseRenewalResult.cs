namespace Lornetec.Licensing.Activation.Activator;

/// <summary>What a renewal came to.</summary>
public enum LicenseRenewalOutcome
{
    NotDue,

    /// <summary>There is no key to renew with.</summary>
    NoKey,

    Renewed,

    /// <summary>The server gave no licence; the response says why.</summary>
    Failed,
}

public sealed record LicenseRenewalResult(LicenseRenewalOutcome Outcome, ActivationResponse? Response = null);
