using System.Text.RegularExpressions;

namespace Lornetec.Dms.SharePoint;

/// <summary>Names SharePoint and OneDrive accept for files and folders.</summary>
public static partial class SharePointNames
{
    /// <summary>
    ///     The characters SharePoint refuses (" * : &lt; &gt; ? / \ | and control characters) become
    ///     "_"; leading and trailing spaces and trailing dots go; an empty result becomes "_".
    /// </summary>
    public static string Safe(string name)
    {
        var safe = Refused().Replace(name, "_").Trim().TrimEnd('.').Trim();
        if (safe.StartsWith("~$", StringComparison.Ordinal)) safe = "_" + safe[1..];
        return safe.Length == 0 ? "_" : safe;
    }

    [GeneratedRegex("[\"*:<>?/\\\\|\\x00-\\x1f]")]
    private static partial Regex Refused();
}
