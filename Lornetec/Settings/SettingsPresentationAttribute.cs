namespace Lornetec.Settings;

/// <summary>How one member of a settings section is shown.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SettingsPresentationAttribute : Attribute
{
    public string? Label { get; set; }

    /// <summary>What is shown where the member is unset.</summary>
    public string? DefaultText { get; set; }

    public bool Hidden { get; set; }
}
