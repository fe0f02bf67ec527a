using System.Security.Cryptography;
using System.Text;

namespace Lornetec.Licensing.Activation.Server;

/// <summary>
/// A desktop machine's fingerprint: a hash of its name, its operating system and the user's
/// profile folder, so the same machine and account always give the same value.
/// </summary>
public sealed class DesktopSystemFingerprintProvider : ISystemFingerprintProvider
{
    public string GetFingerprint() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(
            "|",
            Environment.MachineName,
            Environment.OSVersion.Platform,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))));
}
