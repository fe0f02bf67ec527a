using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The firm usage log's settings: where its folder is and whether matters are on, as the firm's
/// setting or machine policy gives them.
/// </summary>
public static class FirmLogSettings
{
    /// <summary>
    /// The log's folder; null when none is set or when it is not a usable full path.
    /// </summary>
    public static string? Folder(ICreateSettings settings)
    {
        // A folder from any source but the firm or policy is ignored.
        var folder = FirmOrPolicy(settings, "firmLog.folder");
        // A folder that fails the check is treated as unset, not as an error; Problem gives the
        // message to show.
        return folder is not null && Problem(folder) is not null ? null : folder;
    }

    /// <summary>Whether Matters is switched on, by the same priority order as its folder.</summary>
    public static bool Matters(ICreateSettings settings) =>
        string.Equals(FirmOrPolicy(settings, "firmLog.matters"), "on", StringComparison.OrdinalIgnoreCase);

    /// <summary>The reason a folder will be refused; null for one that will do.</summary>
    public static string? Problem(string folder)
    {
        // Fully qualified only: "log" and the drive-relative "D:log" are both refused.
        return !Path.IsPathFullyQualified(folder) || folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0
            ? $"The usage log's folder is a full path, such as \\\\server\\create-log or D:\\Create log, not '{folder}'."
            : null;
    }

    /// <summary>
    /// The setting's trimmed value when it comes from the firm or from policy; nothing otherwise
    /// or when it is blank.
    /// </summary>
    private static string? FirmOrPolicy(ICreateSettings settings, string key)
    {
        var source = settings.SourceOf(key);
        // Any other source yields null even when a value is set.
        if (source is SettingSource.Firm or SettingSource.Policy)
        {
            var value = settings.Get(key)?.Trim();
            if (value is { Length: > 0 })
            {
                return value;
            }
        }
        return null;
    }
}
