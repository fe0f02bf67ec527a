namespace Lornetec.Platform.Email;

/// <summary>An email for the user to look over and send: attachments, subject, HTML body, recipients, extra headers.</summary>
public sealed record EmailDraft(
    IReadOnlyList<ExportTarget> Attachments,
    string Subject,
    string HtmlBody,
    IReadOnlyList<string> To,
    IReadOnlyDictionary<string, string> Headers);
