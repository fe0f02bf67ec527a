namespace Lornetec.HttpListener.Create.Services;

// Outcome strings for one installing-code gate detail row (C-208): pass, fail, or
// skip (not applicable here, for example on a macOS copy of Create).
public static class TemplateGateOutcome
{
    public const string Pass = "pass";
    public const string Fail = "fail";
    /// <summary>
    /// Skip is not a failure: the gate does not apply on this copy.
    /// </summary>
    public const string Skip = "skip";
}
