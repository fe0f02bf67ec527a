namespace Lornetec.HttpListener.Create.Services;

/// <summary>A DMS refused or could not do what was asked; the message says what to do next.</summary>
/// <param name="needsSignIn">Whether signing in again is what it takes.</param>
/// <param name="reason">A short code for the kind of refusal (signedOut, network, denied …), for telemetry.</param>
public sealed class DmsTargetException(string message, bool needsSignIn = false, string? reason = null) : Exception(message)
{
    public string? Reason { get; } = reason ?? (needsSignIn ? "signedOut" : null);

    /// <summary>Whether the user is signed out of the DMS, rather than refused for another reason.</summary>
    public bool SignedOut => needsSignIn || Reason == "signedOut";
}
