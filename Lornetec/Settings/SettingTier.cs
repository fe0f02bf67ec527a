namespace Lornetec.Settings;

/// <summary>One tier of the store behind the settings.</summary>
internal enum SettingTier
{
    Policy,
    Machine,
    User,
}
