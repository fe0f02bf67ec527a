namespace Lornetec.Utilities.NetStandard.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Whether <paramref name="text"/> starts with <paramref name="value"/>, with case
    /// mattering (ordinal comparison).
    /// </summary>
    public static bool StartsWithMatchingCase(this string text, string value) =>
        text.StartsWith(value, StringComparison.Ordinal);
}
