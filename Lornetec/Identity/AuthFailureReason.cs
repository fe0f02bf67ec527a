namespace Lornetec.Identity;

/// <summary>Why no token came.</summary>
public enum AuthFailureReason
{
    /// <summary>Signing in needs the user, and the request did not allow a prompt.</summary>
    InteractionRequired,

    /// <summary>The organisation has not approved the application.</summary>
    ConsentRequired,

    NetworkUnavailable,

    /// <summary>Any other refusal from the identity service or the library.</summary>
    Failed,
}
