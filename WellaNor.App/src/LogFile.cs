using Lornetec.HttpListener.Create.Services;

namespace WellaNor.App;

internal static class LogFile
{
    /// <summary>
    ///     The log file this copy should write to. The copy that takes the owner's
    ///     <see cref="StoreLock"/> records its session number beside the owner and keeps
    ///     the canonical name, as does a copy whose session matches that record; any
    ///     other copy writes to a per-session file next to it.
    /// </summary>
    public static string Choose(string log, string owner, int session)
    {
        // For an owner "x" the claim file is "x.session".
        string claim = owner + ".session";
        StoreLock? hold = StoreLock.TryHold(owner);
        if (hold is not null)
        {
            held = hold;        // held until Release
            try
            {
                AtomicFile.WriteAllText(claim, session.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
            return log;                             // the copy holding the lock keeps the canonical name
        }
        // A copy whose session matches the recorded claim also keeps the canonical name. Otherwise
        // "app.log" in session 3 becomes "app-S3.log".
        return MyClaim(claim) == session
            ? log
            : Path.Combine(
                Path.GetDirectoryName(log)!,
                $"{Path.GetFileNameWithoutExtension(log)}-S{session}{Path.GetExtension(log)}");
    }

    /// <summary>
    ///     Releases the lock taken by <see cref="Choose"/>, if any.
    /// </summary>
    internal static void Release()
    {
        held?.Dispose();
        held = null;
    }

    private static int? MyClaim(string claim)
    {
        // NumberStyles.None rejects signs and inner spaces. A missing or unreadable claim yields
        // null, which never equals a session.
        try { return int.TryParse(AtomicFile.ReadAllText(claim).Trim(),
                   System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out int session) ? session : null; }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return null; }
    }

    private static StoreLock? held;
}
