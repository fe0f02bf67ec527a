namespace Lornetec.Settings;

/// <summary>
/// The settings kept under one key path (e.g. <c>Create\Reporting</c>) in each tier of the store.
/// </summary>
public sealed class SettingsNamespace
{
    private readonly string _path;

    public SettingsNamespace(string path)
    {
        _path = path;
    }

    /// <summary>An on/off setting, read afresh each time.</summary>
    public BooleanSetting Bool(string name, bool defaultValue, TierScope scope) =>
        new(_path, name, defaultValue, scope);

    /// <summary>A text setting; one that is not <paramref name="periodic"/> is read once and then kept.</summary>
    public StringSetting LoadString(string name, string defaultValue, TierScope scope, bool periodic = true) =>
        new(_path, name, defaultValue, scope, periodic);

    /// <summary>A setting that takes one member of an enum, read afresh each time.</summary>
    public EnumSetting<T> Enum<T>(string name, T defaultValue, TierScope scope)
        where T : struct, System.Enum =>
        new(_path, name, defaultValue, scope);
}
