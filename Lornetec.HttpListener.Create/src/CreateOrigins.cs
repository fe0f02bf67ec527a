namespace Lornetec.HttpListener.Create;

/// <summary>
/// The origins the listener accepts, and how its CORS policy decides.
/// </summary>
/// <remarks>
/// The set is the shipped origin always, and the local development origin only when the
/// caller supplies <see cref="Development"/>. A no-origin caller always passes.
/// </remarks>
public static class CreateOrigins
{
    /// <summary>
    /// The shipped site.
    /// </summary>
    public static readonly IReadOnlyCollection<string> Shipped = ["https://compare.example"];

    /// <summary>The local dev shell, on top of <see cref="Shipped"/>.</summary>
    public static readonly IReadOnlyCollection<string> Development =
        [.. Shipped, "https://localhost:3017"];

    /// <remarks>
    /// An empty or missing <paramref name="origin"/> is allowed; otherwise it must be in
    /// <paramref name="allowed"/>, compared without regard to case.
    /// </remarks>
    public static bool Allows(IReadOnlyCollection<string> allowed, string? origin) =>
        string.IsNullOrEmpty(origin) || allowed.Contains(origin, StringComparer.OrdinalIgnoreCase);
}
