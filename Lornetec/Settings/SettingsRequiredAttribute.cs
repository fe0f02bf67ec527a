namespace Lornetec.Settings;

/// <summary>Marks a member of a settings section that must be given.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SettingsRequiredAttribute : Attribute
{
}
