using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The policy a firm has published for Create: which settings the firm has
/// pinned, and what it allows.
/// </summary>
public interface ICreatePolicy
{
    /// <summary>
    /// The value a setting is set to by the firm, or null when it is the
    /// person's own.
    /// </summary>
    string? Pinned(string setting);

    /// <summary>Whether the owner tools are offered.</summary>
    bool OwnerToolsAllowed { get; }

    /// <summary>Whether the running edition installs its own updates.</summary>
    bool AutomaticUpdates { get; }

    /// <summary>
    /// Whether Create starts when the person signs in, as the firm pinned it.
    /// Null when the person chooses.
    /// </summary>
    bool? StartWithWindows { get; }

    /// <summary>
    /// Whether the source of a locked macro is shown, as the firm pinned it.
    /// False unless the firm did.
    /// </summary>
    bool LockedMacroSourceShown => false;
}

/// <summary>No firm policy: every setting stays what the person chose.</summary>
public sealed class NoCreatePolicy : ICreatePolicy
{
    /// <summary>
    /// LockedMacroSourceShown is not overridden here, so the interface's false applies.
    /// </summary>
    public string? Pinned(string setting) => null;

    public bool OwnerToolsAllowed => true;

    public bool AutomaticUpdates => true;

    public bool? StartWithWindows => null;
}

/// <summary>The firm's policy, read from where the firm's profile registers it.</summary>
public sealed class RegistryCreatePolicy : ICreatePolicy
{
    /// <summary>
    /// On/off settings are checked one by one before the ByName lookup, which holds only text
    /// settings. Each counts as pinned only when the firm made it read-only, and is returned as
    /// "on" or "off".
    /// </summary>
    public string? Pinned(string setting)
    {
        if (setting == CreateSettingKeys.ErrorReports && CreateReportingPolicy.SendErrorReports.IsReadOnly)
        {
            return CreateSettingKeys.OnOff(CreateReportingPolicy.SendErrorReports.Value);
        }

        if (setting == CreateSettingKeys.UsageStatistics && CreateReportingPolicy.SendUsageStatistics.IsReadOnly)
        {
            return CreateSettingKeys.OnOff(CreateReportingPolicy.SendUsageStatistics.Value);
        }

        if (setting == CreateSettingKeys.DocumentAnswers && CreateDocumentsPolicy.Answers.IsReadOnly)
        {
            return CreateDocumentsPolicy.Wire(CreateDocumentsPolicy.Answers.Value);
        }

        if (setting == CreateSettingKeys.FirmLogMatters && CreateLogPolicy.Matters.IsReadOnly)
        {
            return CreateSettingKeys.OnOff(CreateLogPolicy.Matters.Value);
        }

        if (setting == CreateSettingKeys.FourEyes && CreateAuthoringPolicy.FourEyes.IsReadOnly)
        {
            return CreateSettingKeys.OnOff(CreateAuthoringPolicy.FourEyes.Value);
        }

        if (setting == CreateSettingKeys.OneDriveFallback && CreateFilingPolicy.OneDrive.IsReadOnly)
        {
            return CreateSettingKeys.OnOff(CreateFilingPolicy.OneDrive.Value);
        }

        if (setting == CreateSettingKeys.DocIdStamp && CreateFilingPolicy.DocId.IsReadOnly)
        {
            return CreateSettingKeys.OnOff(CreateFilingPolicy.DocId.Value);
        }

        // A read-only text setting with an empty value still counts as the person's own.
        return CreateSettingKeys.ByName.TryGetValue(setting, out var policy) && policy.IsReadOnly
            && policy.Value is { Length: > 0 } value
            ? value
            : null;
    }

    /// <summary>
    /// Owner tools are allowed unless the firm pinned them off, so an unpinned value never blocks
    /// them. Automatic updates follow the same rule.
    /// </summary>
    public bool OwnerToolsAllowed =>
        !CreateAuthoringPolicy.OwnerTools.IsReadOnly || CreateAuthoringPolicy.OwnerTools.Value;

    public bool AutomaticUpdates =>
        !CreateUpdatesPolicy.AutomaticUpdates.IsReadOnly || CreateUpdatesPolicy.AutomaticUpdates.Value;

    /// <summary>
    /// Null leaves the choice to the person, and only a pinned value is returned.
    /// </summary>
    public bool? StartWithWindows =>
        CreateStartupPolicy.StartWithWindows.IsReadOnly
            ? CreateStartupPolicy.StartWithWindows.Value
            : null;

    /// <summary>
    /// The source is shown only when the firm pinned it on, and an unpinned true value does not
    /// count.
    /// </summary>
    public bool LockedMacroSourceShown =>
        CreateAuthoringPolicy.LockedMacroSource.IsReadOnly && CreateAuthoringPolicy.LockedMacroSource.Value;
}
