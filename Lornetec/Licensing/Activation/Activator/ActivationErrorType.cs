namespace Lornetec.Licensing.Activation.Activator;

/// <summary>Why the licence server did not give a licence.</summary>
public enum ActivationErrorType
{
    None,

    /// <summary>The server could not be reached, or did not answer in time.</summary>
    CouldNotConnect,

    /// <summary>The server turned the request away for too many recent attempts.</summary>
    TooMuchConnectionAttempts,

    /// <summary>The server has no licence for the key.</summary>
    LicenseKeyRecordNotFound,

    /// <summary>The key is for another product.</summary>
    LicenseKeyUnauthorisedForProduct,

    /// <summary>The key's subscription has ended.</summary>
    LicenseExpired,

    /// <summary>Anything else, such as a licence whose signature does not check out.</summary>
    Other,
}
