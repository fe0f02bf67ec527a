namespace Lornetec.HttpListener.Create.Services;

/// <summary>A DMS refused or could not do what was asked; the message says what to do next.</summary>
/// <param name="needsSignIn">Whether signing in again is what it takes.</param>
/// <param name="reason">A short code for the kind of refusal (signedOut, network, denied …), for telemetry.</param>
/// <param name="permissionDenied">Whether the DMS refused the user's rights, rather than failing.</param>
public sealed class DmsTargetException(string message, bool needsSignIn = false, string? reason = null, bool permissionDenied = false)
    : Exception(message)
{
    public string? Reason { get; } = reason ?? (needsSignIn ? "signedOut" : permissionDenied ? "denied" : null);

    /// <summary>Whether the user is signed out of the DMS, rather than refused for another reason.</summary>
    public bool SignedOut => needsSignIn || Reason == "signedOut";
}
