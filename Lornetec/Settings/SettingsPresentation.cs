namespace Lornetec.Settings;

/// <summary>How a section is laid out in a settings editor.</summary>
public enum SettingsPresentation
{
    Flat,
    Nested,
}
