using System.Collections.Concurrent;
using Microsoft.Win32;

namespace Lornetec.Settings;

/// <summary>
/// The store behind the setting tiers: the Windows registry. The policy tier is
/// HKLM then HKCU under <c>SOFTWARE\Policies\Lornetec\&lt;namespace&gt;</c>, the machine tier HKLM and the
/// user tier HKCU under <c>SOFTWARE\Lornetec\&lt;namespace&gt;</c>.
/// Where there is no Windows registry (Linux, macOS) every tier reads as unset, so the defaults
/// stand, and writes are kept in memory for the running process only.
/// </summary>
internal static class SettingsStore
{
    private const string PolicyRoot = @"SOFTWARE\Policies\Lornetec\";
    private const string Root = @"SOFTWARE\Lornetec\";

    /// <summary>Values written where there is no registry, by tier, key path and name.</summary>
    private static readonly ConcurrentDictionary<(SettingTier, string, string), object> Written = new();

    /// <summary>The value a tier holds for a setting, or null where it holds none.</summary>
    public static object? Read(SettingTier tier, string path, string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Written.TryGetValue((tier, path, name), out object? kept) ? kept : null;
        }
        try
        {
            return tier switch
            {
                SettingTier.Policy => Registry.LocalMachine.OpenSubKey(PolicyRoot + path)?.GetValue(name)
                    ?? Registry.CurrentUser.OpenSubKey(PolicyRoot + path)?.GetValue(name),
                SettingTier.Machine => Registry.LocalMachine.OpenSubKey(Root + path)?.GetValue(name),
                _ => Registry.CurrentUser.OpenSubKey(Root + path)?.GetValue(name),
            };
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A key this account may not read counts as unset.
            return null;
        }
    }

    /// <summary>Writes a setting's value into the machine or the user tier.</summary>
    public static void Write(SettingTier tier, string path, string name, object value)
    {
        if (!OperatingSystem.IsWindows())
        {
            Written[(tier, path, name)] = value;
            return;
        }
        RegistryKey hive = tier == SettingTier.Machine ? Registry.LocalMachine : Registry.CurrentUser;
        using RegistryKey key = hive.CreateSubKey(Root + path);
        key.SetValue(name, value);
    }
}
