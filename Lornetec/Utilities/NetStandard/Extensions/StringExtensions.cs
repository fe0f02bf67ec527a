namespace Lornetec.Utilities.NetStandard.Extensions;

/// <summary>String helpers.</summary>
public static class StringExtensions
{
    /// <summary>Whether <paramref name="text"/> starts with <paramref name="prefix"/>, letter case included (ordinal).</summary>
    public static bool StartsWithMatchingCase(this string? text, string prefix) =>
        text is not null && text.StartsWith(prefix, StringComparison.Ordinal);
}
