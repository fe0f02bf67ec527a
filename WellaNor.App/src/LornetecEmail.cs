using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using log4net;

namespace WellaNor.App;

/// <summary>
///     Emailing Lornetec the zip of templates that could not be migrated.
/// </summary>
internal static class LornetecEmail
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(LornetecEmail));

    public const string Support = "support@vendor.example";

    /// <summary>
    ///     Asks Windows for a string associated with a file type, here the program that
    ///     'open' runs for a .eml.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(
        int flags,
        int str,
        string assoc,
        string? extra,
        [Out] char[] buffer,
        ref uint bufferLength);

    /// <summary>
    ///     Does 'open' a .eml here go to Outlook?
    /// </summary>
    public static bool OutlookTakesDrafts()
    {
        // The length is in and out: it holds the buffer size in chars going in, and the chars
        // written including the terminating null coming back. A 40-char path returns 41.
        uint length = 1024;
        var buffer = new char[length];
        // Any nonzero result, whether there is no association or the buffer is too small, is read
        // as not Outlook.
        if (AssocQueryString(0, 2 /* ASSOCSTR_EXECUTABLE */, ".eml", "open", buffer, ref length) !=
            0)
        {
            return false;
        }

        var exe = Path.GetFileName(
            new string(buffer, 0, (int)Math.Max(length, 1) - 1));
        Log.Info($".eml opens with {exe}");
        // Only the file name is compared, ignoring case, so the install folder does not matter.
        return string.Equals(exe, "OUTLOOK.EXE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     Opens the default mail app on a compose page to Lornetec, and selects the zip so
    ///     the person can attach it.
    /// </summary>
    /// <remarks>
    ///     The URI carries the address, subject and body, but not the attachment: the zip is
    ///     left selected in Explorer, to be dropped in. The body ends with a reminder to
    ///     attach it.
    /// </remarks>
    /// <returns>
    ///     Whether any mail app took it.
    /// </returns>
    public static bool OpenMailto(string subject, string zip)
    {
        var body =
            "Hello Lornetec,\r\n\r\n" +
            "Please migrate the templates in the attached zip for us: " +
            "WellaNor could not bring them in by itself.\r\n\r\n" +
            $"(Attach {Path.GetFileName(zip)} before you send this.)";

        // Subject and body are percent-escaped so spaces and CRLFs survive inside the URI.
        var opened = OpenMailToUri(
            $"mailto:{Support}?subject={Uri.EscapeDataString(subject)}" +
            $"&body={Uri.EscapeDataString(body)}");

        // And the zip itself, selected and ready to drop into whatever the mail app turns
        // out to be.
        try
        {
            // This runs even when no mail app opened. The quotes keep a path with spaces as one
            // argument.
            Process.Start("explorer.exe", $"/select,\"{zip}\"");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warn("The zip for Lornetec could not be shown in Explorer", ex);
        }

        // This reports only the mail app, not whether Explorer showed the zip.
        return opened;
    }

    /// <summary>
    ///     Opens a mailto: URI in the default mail app. Returns false when there isn't one.
    /// </summary>
    private static bool OpenMailToUri(string uri)
    {
        try
        {
            // UseShellExecute lets the shell hand the mailto: URI to its registered handler. Start
            // may return null.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warn("No mail app took the email to Lornetec", ex);
            return false;
        }
    }
}
