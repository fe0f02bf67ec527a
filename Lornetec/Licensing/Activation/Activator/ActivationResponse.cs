using Lornetec.Licensing.Store;

namespace Lornetec.Licensing.Activation.Activator;

/// <summary>The licence server's answer to an activation, renewal or trial.</summary>
public sealed class ActivationResponse
{
    private ActivationResponse(StoredLicense? license, ActivationErrorType errorType, string? friendlyErrorMessage)
    {
        License = license;
        ErrorType = errorType;
        FriendlyErrorMessage = friendlyErrorMessage;
    }

    public bool IsSuccess => License is not null;

    /// <summary>The signed licence the server issued; null on failure.</summary>
    public StoredLicense? License { get; }

    public ActivationErrorType ErrorType { get; }

    /// <summary>A message for the person; null on success.</summary>
    public string? FriendlyErrorMessage { get; }

    public static ActivationResponse Issued(StoredLicense license) => new(license, ActivationErrorType.None, null);

    public static ActivationResponse Failed(ActivationErrorType errorType, string friendlyErrorMessage) =>
        new(null, errorType, friendlyErrorMessage);
}
