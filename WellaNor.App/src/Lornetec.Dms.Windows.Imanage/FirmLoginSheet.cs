using System.Windows.Forms;
using CefSharp.WinForms;
using Lornetec.Dms.Imanage.Auth;

namespace Lornetec.Dms.Windows.Imanage;

/// <summary>
/// The iManage sign-in sheet: the server's own sign-in page in an embedded browser window. When the page sends
/// the browser on to the client's redirect address, the code it carries is redeemed for tokens, which the token
/// manager keeps for the server and client.
/// </summary>
public static class FirmLoginSheet
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(FirmLoginSheet));

    public static async Task StartAsync(string system, string label, string server, string clientId, IImanageTokenManager tokens, IImanageOAuthClient oauth, CancellationToken cancellationToken)
    {
        string? query = await BrowseAsync("Sign in to " + label, oauth.AuthorizeUrl(server, clientId), oauth.RedirectUri, cancellationToken).ConfigureAwait(false);
        if (query is null)
        {
            throw new OperationCanceledException("The " + label + " sign-in was closed before it finished.");
        }

        if (QueryValue(query, "code") is not { Length: > 0 } code)
        {
            throw new UnauthorizedAccessException(label + " did not sign you in: " + (QueryValue(query, "error_description") ?? QueryValue(query, "error") ?? "no code came back"));
        }

        tokens.SetTokenBundle(server, clientId, await oauth.RedeemCodeAsync(server, clientId, code, cancellationToken).ConfigureAwait(false));
        Log.Info($"{system} {label}: signed in");
    }

    /// <summary>
    /// Shows <paramref name="start"/> in a window of its own until the browser reaches an address starting with
    /// <paramref name="until"/>, and answers that address's query; null when the window is closed first.
    /// </summary>
    internal static Task<string?> BrowseAsync(string title, Uri start, string until, CancellationToken cancellationToken)
    {
        TaskCompletionSource<string?> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread window = new(() =>
        {
            using Form form = new() { Text = title, Width = 560, Height = 720, StartPosition = FormStartPosition.CenterScreen };
            using ChromiumWebBrowser browser = new(start.AbsoluteUri) { Dock = DockStyle.Fill };
            browser.AddressChanged += (_, e) =>
            {
                if (e.Address.StartsWith(until, StringComparison.OrdinalIgnoreCase))
                {
                    done.TrySetResult(new Uri(e.Address).Query);
                    form.BeginInvoke(form.Close);
                }
            };
            using CancellationTokenRegistration stop = cancellationToken.Register(() => form.BeginInvoke(form.Close));
            form.Controls.Add(browser);
            Application.Run(form);
            done.TrySetResult(null);
        });
        window.SetApartmentState(ApartmentState.STA);
        window.Start();
        return done.Task;
    }

    internal static string? QueryValue(string query, string name) =>
        query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).Where(p => p[0] == name).Select(p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : string.Empty)).FirstOrDefault();
}
