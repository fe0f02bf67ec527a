namespace Lornetec.Licensing.Activation.Activator;

/// <summary>What asks for a renewal, which decides whether one is due.</summary>
public enum LicenseRenewalTrigger
{
    /// <summary>The stored licence has never validated: renew now.</summary>
    LastValidationNeverSet,

    /// <summary>Renew when the last successful validation is a day old or more.</summary>
    LastValidationDaysAgo,

    /// <summary>The person asked: renew now.</summary>
    Manual,

    /// <summary>A request found the licence not valid: renew now.</summary>
    OnValidationFailure,
}
