using System;

namespace Lornetec.HttpListener.Create.Licensing;

/// <summary>
/// The model's reading of its licence: all it shows in its welcome. Both licences fill it the same way.
/// </summary>
public sealed record CreateLicenceStatus(
    bool Licensed,
    string LicensedTo = null,
    int? DaysRemaining = null,
    bool IsTrial = false,
    bool Preview = false,
    DateTimeOffset? ExpiresOn = null,
    bool Expired = false,
    bool KeyFromPolicy = false,
    string LicenceType = null,
    string ProductKey = null,
    bool TrialUsed = false);

/// <summary>
/// The outcome of activating a key. With an error code the status is the current one, unchanged.
/// </summary>
public sealed record CreateActivationResult(CreateLicenceStatus Status, string ErrorCode = null, string ErrorMessage = null)
{
    /// <summary>
    /// Success is read from the error code alone, so a result without an error code counts as
    /// success whatever its status holds.
    /// </summary>
    public bool Success => ErrorCode == null;
}
