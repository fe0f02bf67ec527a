namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>Where a setting's effective value came from.</summary>
public enum SettingSource
{
    /// <summary>
    /// The values run from 0 for Policy to 4 for None, in member order.
    /// </summary>
    Policy,
    Firm,
    User,
    BuildDefault,
    None
}
