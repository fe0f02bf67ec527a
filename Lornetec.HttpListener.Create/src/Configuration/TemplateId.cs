using System.Collections.Generic;
using System.Linq;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Whether a string may be a template's identity: lower-case letters, digits and hyphens,
/// starting with a letter or a digit, at most a hundred characters, and not a reserved device
/// name. Every identity that may name a folder or a file answers here.
/// </summary>
public static class TemplateId
{
    public const int MaxLength = 100;

    /// <summary>
    /// The device-name test is exact, so "con" is rejected but "con-1" passes. Also, "Nda" and
    /// "-nda" fail the character rules, and 101 characters is too long.
    /// </summary>
    public static bool IsValid(string id) =>
        id is { Length: > 0 and <= MaxLength }
        && (char.IsAsciiLetterLower(id[0]) || char.IsAsciiDigit(id[0]))
        && id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-')
        && !DeviceNames.Contains(id);

    // Reserved whatever the extension: "nul.json" opens the NUL device, so a folder of that
    // name could not be created, listed or deleted beside its files.
    private static readonly HashSet<string> DeviceNames = new(System.StringComparer.Ordinal)
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };
}
