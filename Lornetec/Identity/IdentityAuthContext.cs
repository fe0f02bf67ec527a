namespace Lornetec.Identity;

/// <summary>How a token may be obtained: silently only, or with a sign-in window over a parent.</summary>
public sealed record IdentityAuthContext
{
    /// <summary>The window a sign-in prompt is shown over; zero for none.</summary>
    public IntPtr ParentWindowHandle { get; init; }

    public bool AllowInteractive { get; init; }

    /// <summary>The user asked for this (a click), rather than a background need.</summary>
    public bool UserInitiated { get; init; }
}
