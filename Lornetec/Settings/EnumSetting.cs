namespace Lornetec.Settings;

/// <summary>A setting that takes one member of an enum, stored by its name (a policy may give its number).</summary>
public sealed class EnumSetting<T> : Setting<T>
    where T : struct, Enum
{
    internal EnumSetting(string path, string name, T defaultValue, TierScope scope)
        : base(path, name, defaultValue, scope, periodic: true)
    {
    }

    private protected override bool TryParse(object stored, out T value)
    {
        if (stored is int number && Enum.IsDefined(typeof(T), number))
        {
            value = (T)Enum.ToObject(typeof(T), number);
            return true;
        }
        return Enum.TryParse(stored as string, ignoreCase: true, out value) && Enum.IsDefined(value);
    }

    private protected override object ToStored(T value) => value.ToString();
}
