/*
 * Maps a stored registry value to a bool for the tiered setting base and back; the setting is
 * periodic, so each read goes to the store again, and writes store 1 or 0.
 */
namespace Lornetec.Settings;

/// <summary>An on/off setting, stored as a DWORD (0 off, anything else on).</summary>
public sealed class BooleanSetting : Setting<bool>
{
    internal BooleanSetting(string path, string name, bool defaultValue, TierScope scope)
        : base(path, name, defaultValue, scope, periodic: true)
    {
    }

    private protected override bool TryParse(object stored, out bool value)
    {
        switch (stored)
        {
            case int number:
                value = number != 0;
                return true;
            // Numeric text is tried first, so "0" reads as off and "2" as on; only other text
            // falls back to true or false.
            case string text when int.TryParse(text, out int parsed):
                value = parsed != 0;
                return true;
            case string text:
                return bool.TryParse(text, out value);
            default:
                value = false;
                return false;
        }
    }

    private protected override object ToStored(bool value) => value ? 1 : 0;
}
