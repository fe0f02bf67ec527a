using System;
using System.Linq;

using Lornetec.HttpListener.Create.Services;

using log4net;

namespace WellaNor.App;

/// <summary>
/// Gives the words for a move or copy Microsoft Graph turned down, from the code in its reply, and logs
/// what Microsoft 365 said beside them.
/// </summary>
internal static class GraphRefusal
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(GraphRefusal));

    /// <summary>
    /// Logs the refusal and returns it as the exception that carries it, with the words, reason and
    /// sign-in flag of the first kind whose code the reply contains, or of <see cref="Unknown"/> when
    /// there is no reply or no kind matches.
    /// </summary>
    public static DmsTargetException For(string happened, string? graph)
    {
        // Logged before matching, so the raw reply is kept even when it falls to Unknown.
        Log.Warn($"{happened} Microsoft 365 said: {graph ?? "nothing"}");
        // A case-insensitive substring test over the whole reply, so order settles overlaps. A
        // reply naming malware and another code is reported as malware. "resourceLocked" also
        // contains "locked", so it never reaches the later "conflict" kind. No reply, or no match,
        // gives Unknown.
        var kind = (graph is null ? null : Kinds.FirstOrDefault(kind => kind.Codes.Any(code => graph.Contains(code, StringComparison.OrdinalIgnoreCase))))
            ?? Unknown;
        // Every message, Unknown included, ends with the same sentence about the document still
        // being open in Word.
        return new(
            $"{happened} {kind.Words} The document is still open in Word.",
            kind.SignedOut,
            kind.Reason);
    }

    /// <summary>
    /// One kind of refusal: the codes that name it, its words, the reason it is reported under, and
    /// whether it asks the user to sign in again.
    /// </summary>
    private sealed record Kind(string[] Codes, string Words, string Reason, bool SignedOut = false);

    /// <summary>The words for a refusal whose code no kind names.</summary>
    private static readonly Kind Unknown = new(Array.Empty<string>(), "Microsoft 365 gave no reason Create can act on. File again in a minute; if it keeps failing, tell IT, who can find the reason in create.log.", "other");

    /// <summary>
    /// The kinds in the order they are matched: the first whose code appears in the reply is used.
    /// </summary>
    private static readonly Kind[] Kinds = new Kind[] {
        new(new[] { "malwareDetected" }, "Microsoft 365 found a virus in the file. Don't file it again: tell IT.", "invalid"),
        new(new[] { "unauthenticated", "InvalidAuthenticationToken" }, "Your Microsoft 365 sign-in has expired. Sign in again from the WellaNor tray icon, then file again.", "signedOut", SignedOut: true),
        new(new[] { "resourceLocked", "locked" }, "The document is locked in Microsoft 365, usually because someone else has it open. Ask them to close it, then file again.", "conflict"),
        new(new[] { "accessDenied", "notAllowed", "forbidden" }, "You don't have permission to save in that folder. Ask whoever looks after the matter's SharePoint site for edit access, then file again.", "denied"),
        new(new[] { "quotaLimitReached", "insufficientStorage" }, "The SharePoint site or OneDrive is full. Ask IT to free some space, then file again.", "other"),
        new(new[] { "itemNotFound" }, "The folder or the earlier copy is no longer in Microsoft 365: it may have been moved or deleted. Check the matter's folder, then file again.", "notFound"),
        new(new[] { "nameAlreadyExists", "resourceModified", "conflict" }, "The document changed in Microsoft 365 while it was being filed. File again.", "conflict"),
        new(new[] { "activityLimitReached", "tooManyRequests", "throttled" }, "Microsoft 365 is busy and asked Create to wait. File again in a few minutes.", "network"),
        new(new[] { "generalException", "serviceNotAvailable" }, "Microsoft 365 had a problem on its side. File again in a minute; if it keeps failing, tell IT.", "network")
    };
}
