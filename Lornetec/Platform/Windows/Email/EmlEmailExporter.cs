using System.Diagnostics;
using System.Net.Mime;
using System.Text;
using log4net;
using Lornetec.Platform.Email;

namespace Lornetec.Platform.Windows.Email;

/// <summary>The outcome of composing a draft: whether the .eml was written and opened.</summary>
public sealed record EmailExportResult(bool Success);

/// <summary>
///     Writes a draft as an unsent .eml (X-Unsent: 1) and opens it, so the mail program that owns
///     .eml (Outlook) shows it as a new message ready to send.
/// </summary>
public sealed class EmlEmailExporter
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(EmlEmailExporter));

    public async Task<EmailExportResult> ComposeAsync(EmailDraft draft)
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"draft-{Guid.NewGuid():N}.eml");
        try
        {
            await File.WriteAllTextAsync(path, Eml(draft), Encoding.ASCII).ConfigureAwait(false);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            return new EmailExportResult(true);
        }
        catch (Exception failed) when (failed is IOException or UnauthorizedAccessException
                                           or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Warn($"The email draft could not be opened: {failed.Message}");
            return new EmailExportResult(false);
        }
    }

    /// <summary>The message in MIME form: headers, an HTML part, then each attachment in base64.</summary>
    internal static string Eml(EmailDraft draft)
    {
        var boundary = "----=_Part_" + Guid.NewGuid().ToString("N");
        var text = new StringBuilder();
        if (draft.To.Count > 0) text.Append("To: ").Append(string.Join(", ", draft.To)).Append("\r\n");
        text.Append("Subject: ").Append(Header(draft.Subject)).Append("\r\n");
        text.Append("X-Unsent: 1\r\n");
        foreach (var (name, value) in draft.Headers) text.Append(name).Append(": ").Append(Header(value)).Append("\r\n");
        text.Append("MIME-Version: 1.0\r\n");
        text.Append($"Content-Type: multipart/mixed; boundary=\"{boundary}\"\r\n\r\n");

        text.Append("--").Append(boundary).Append("\r\n");
        text.Append("Content-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
        text.Append(Base64Lines(Encoding.UTF8.GetBytes(draft.HtmlBody)));

        foreach (var attachment in draft.Attachments)
        {
            var name = Header(attachment.Name.Value);
            text.Append("--").Append(boundary).Append("\r\n");
            text.Append($"Content-Type: {MediaTypeNames.Application.Octet}; name=\"{name}\"\r\n");
            text.Append("Content-Transfer-Encoding: base64\r\n");
            text.Append($"Content-Disposition: attachment; filename=\"{name}\"\r\n\r\n");
            text.Append(Base64Lines(File.ReadAllBytes(attachment.Path.Value)));
        }
        text.Append("--").Append(boundary).Append("--\r\n");
        return text.ToString();
    }

    /// <summary>Non-ASCII header text goes as an RFC 2047 encoded word.</summary>
    private static string Header(string value) =>
        value.All(character => character is >= ' ' and <= '~')
            ? value
            : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";

    private static string Base64Lines(byte[] bytes) =>
        Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks) + "\r\n";
}
