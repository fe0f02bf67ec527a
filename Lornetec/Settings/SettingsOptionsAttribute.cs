namespace Lornetec.Settings;

/// <summary>The values a member of a settings section may take.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SettingsOptionsAttribute : Attribute
{
    public SettingsOptionsAttribute(params string[] options)
    {
        Options = options;
    }

    public IReadOnlyList<string> Options { get; }
}
