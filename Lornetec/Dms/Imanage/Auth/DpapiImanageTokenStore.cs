using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Lornetec.Dms.Imanage.Auth;

/// <summary>
/// Keeps refresh tokens in the tokens folder, one file per server and client, encrypted with Windows DPAPI
/// for the current user (System.Security.Cryptography.ProtectedData).
/// DPAPI is Windows-only: where there is none (Linux, macOS) nothing is written to disk, and the refresh
/// token is held in memory for the life of the process only, so a refresh token is never stored in clear.
/// </summary>
public sealed class DpapiImanageTokenStore(IImanageTokenStorePathProvider paths) : IImanageTokenStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lornetec.Dms.Imanage.Tokens");
    private readonly ConcurrentDictionary<string, ImanageStoredRefreshToken> _memory = new(StringComparer.Ordinal);

    public bool TryGetRefreshToken(string server, string clientId, out ImanageStoredRefreshToken token)
    {
        string key = Key(server, clientId);
        if (!OperatingSystem.IsWindows())
        {
            return _memory.TryGetValue(key, out token!);
        }

        string file = FileOf(key);
        token = null!;
        if (!File.Exists(file))
        {
            return false;
        }

        try
        {
            string[] lines = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser)).Split('\n');
            token = new ImanageStoredRefreshToken(lines[0], DateTimeOffset.Parse(lines[1], System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or IndexOutOfRangeException or FormatException)
        {
            // A file another user or machine wrote can't be read here: it counts as no token.
            return false;
        }
    }

    public void SaveRefreshToken(string server, string clientId, string refreshToken)
    {
        string key = Key(server, clientId);
        ImanageStoredRefreshToken stored = new(refreshToken, DateTimeOffset.UtcNow);
        if (!OperatingSystem.IsWindows())
        {
            _memory[key] = stored;
            return;
        }

        Directory.CreateDirectory(paths.TokensDirectory);
        byte[] plain = Encoding.UTF8.GetBytes(stored.RefreshToken + "\n" + stored.SavedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        string file = FileOf(key);
        File.WriteAllBytes(file + ".tmp", ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        File.Move(file + ".tmp", file, overwrite: true);
    }

    public void Remove(string server, string clientId)
    {
        string key = Key(server, clientId);
        _memory.TryRemove(key, out _);
        if (OperatingSystem.IsWindows())
        {
            File.Delete(FileOf(key));
        }
    }

    private string FileOf(string key) => Path.Combine(paths.TokensDirectory, key + ".token");

    // One file name per server and client: a hash, so neither needs to be a valid file name.
    private static string Key(string server, string clientId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.TrimEnd('/').ToLowerInvariant() + "|" + clientId)))[..32];
}
