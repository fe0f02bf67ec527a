namespace Lornetec.HttpListener.Create.Configuration;

public static class SameMatterRules
{
    public const string Number = "number";

    public const string None = "none";

    /// <summary>
    /// Number and None, in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Number, None];
}
