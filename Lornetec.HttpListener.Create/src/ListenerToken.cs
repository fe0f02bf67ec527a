using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create;

/// <summary>
/// The listener's credential. The port a listener forwards on is a command
/// channel, so the listener holds a token and every caller has to present it
/// (<see cref="ListenerTokenGate"/>).
/// </summary>
public static class ListenerToken
{
    public const string FileName = "listener-token";

    public const string Header = "X-Lornetec-Token";

    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters, the only length IsToken accepts.
    /// </summary>
    private const int Bytes = 32;

    /// <summary>
    /// 40 tries 50 ms apart give about two seconds before an IOException is let through.
    /// </summary>
    private const int LockedTries = 40;

    private static readonly TimeSpan LockedWait = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// The token at <paramref name="path"/>, minted if there is none — so two
    /// things reading the same store get the same token, and a token survives
    /// restarts. The mint shares the store's lock, so two things starting
    /// together don't each write one.
    /// </summary>
    public static string LoadOrCreate(string path)
    {
        // A bare file name is resolved against the current directory so it has a folder to create.
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(folder!);
        
        return StoreLock.With(path, () => LoadOrCreateHeld(path));
    }

    // The store's lock, held.
    private static string LoadOrCreateHeld(string path)
    {
        for (int tries = 0; ; tries++)
        {
            string have;
            try
            {
                // A missing file reads as empty, which is not a token and leads to minting.
                have = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            }
            catch (IOException) when (tries < LockedTries)
            {
                // Antivirus on Windows holds a new file for a moment.
                Thread.Sleep(LockedWait);
                continue;
            }

            if (IsToken(have))
            {
                // A token somebody else can read is handed to them with the
                // file, so the file is made owner-only whenever it is read.
                if (OperatingSystem.IsWindows()) new FileInfo(path).SetAccessControl(OwnerOnly());
                else File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                return have;
            }

            // Anything but a valid token, whether empty, the wrong length or non-hex, is deleted
            // and replaced, so its contents are lost.
            if (File.Exists(path))
                File.Delete(path);

            string token = Convert.ToHexStringLower(
                RandomNumberGenerator.GetBytes(Bytes));
            try
            {
                using FileStream stream = !OperatingSystem.IsWindows()
                    ? new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })
                    : new FileInfo(path).Create(
                    FileMode.CreateNew,
                    FileSystemRights.Write,
                    FileShare.None,
                    4096,
                    FileOptions.None,
                    OwnerOnly());
                stream.Write(Encoding.ASCII.GetBytes(token));
                return token;
            }
            catch (IOException) when (tries < LockedTries && File.Exists(path))
            {
                // The file is there after all; go round and read it.
            }
        }
    }

    private static bool IsToken(string text) =>
        text.Length == Bytes * 2 && text.All(Uri.IsHexDigit);

    /// <summary>
    /// The token at <paramref name="path"/>, or null when there is none or it
    /// can't be read.
    /// </summary>
    public static string? TryRead(string path)
    {
        try
        {
            // Takes no lock; a missing file or folder throws an IOException and so gives null.
            string text = File.ReadAllText(path).Trim();
            return IsToken(text) ? text : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether <paramref name="presented"/> is the listener's token, in a way
    /// that takes the same time however wrong it is.
    /// </summary>
    internal static bool Matches(string expected, string? presented) =>
        presented is not null &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(presented.Trim()));

    /// <summary>
    /// A file nobody but its owner and <c>SYSTEM</c> can read — what the token
    /// is written with on Windows, where a file in a folder is readable by
    /// whoever the folder is readable by.
    /// </summary>
    internal static FileSecurity OwnerOnly()
    {
        FileSecurity security = new();

        // Not inherited either: a folder somebody else could read would hand
        // the token to them.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        using WindowsIdentity owner = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new FileSystemAccessRule(
            owner.User!, FileSystemRights.FullControl, AccessControlType.Allow));

        // SYSTEM reads it too.
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));

        return security;
    }
}
