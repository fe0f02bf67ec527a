namespace Lornetec.Settings;

/// <summary>Marks the member that tells the items of a list section apart.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SettingsIdentityAttribute : Attribute
{
}
