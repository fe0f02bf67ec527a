/*
 * Holds a text setting whose stored value is always accepted: text as it is, and anything else,
 * such as the number 5, converted with invariant culture to "5".
 */
namespace Lornetec.Settings;

/// <summary>A text setting.</summary>
public sealed class StringSetting : Setting<string>
{
    internal StringSetting(string path, string name, string defaultValue, TierScope scope, bool periodic)
        : base(path, name, defaultValue, scope, periodic)
    {
    }

    private protected override bool TryParse(object stored, out string value)
    {
        value = stored as string ?? Convert.ToString(stored, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        return true;
    }

    /// <summary>
    /// A null value is written as empty text.
    /// </summary>
    private protected override object ToStored(string value) => value ?? string.Empty;
}
