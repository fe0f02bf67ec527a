namespace Lornetec.HttpListener.Create.Configuration;

public static class SameMatterRules
{
    public const string Number = "number";

    public const string None = "none";

    /// <summary>
    /// These repeat Number and None, so keep them in step.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new ReadOnlyArray<string>(new[] { "number", "none" });
}
