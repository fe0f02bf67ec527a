/*
 * Builds the iManage Work OAuth 2 sign-in address and sends the authorisation-code and refresh
 * requests to the server's token endpoint. RedeemCodeAsync and RefreshAsync only assemble form
 * fields. TokenAsync posts them, turns any non-success status into UnauthorizedAccessException,
 * and reads the JSON answer into an ImanageTokenBundle.
 */
using System.Text.Json;

namespace Lornetec.Dms.Imanage.Auth;

/// <summary>
/// The OAuth 2 calls to an iManage Work server: the authorisation-code sign-in and the refresh. Any argument
/// left null takes its default: a client of its own, the desktop redirect address, and a 30-second limit.
/// </summary>
public sealed class ImanageOAuthClient(HttpClient? http, string? redirectUri, string? scope, TimeSpan? timeout) : IImanageOAuthClient
{
    private const string DesktopRedirect = "http://127.0.0.1/wellanor/imanage-signed-in";
    /// <summary>
    /// The timeout argument only shapes the client made here; when an HttpClient is passed in, that
    /// client's own Timeout applies and timeout is not used.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
    private readonly string _redirect = redirectUri ?? DesktopRedirect;
    private readonly string _scope = scope ?? "user";

    public string RedirectUri => _redirect;

    /// <summary>
    /// The trailing slash is trimmed, so a server given with or without one yields the same path;
    /// client id, redirect address and scope are each escaped as a single query value.
    /// </summary>
    public Uri AuthorizeUrl(string server, string clientId) =>
        new(server.TrimEnd('/') + "/auth/oauth2/authorize?response_type=code&client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(_redirect) + "&scope=" + Uri.EscapeDataString(_scope));

    /// <summary>
    /// The redirect address sent here is the one the sign-in address carried, since the
    /// authorisation-code grant expects the two to match.
    /// </summary>
    public Task<ImanageTokenBundle> RedeemCodeAsync(string server, string clientId, string code, CancellationToken cancellationToken) =>
        TokenAsync(server, new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["client_id"] = clientId, ["redirect_uri"] = _redirect,
        }, cancellationToken);

    public Task<ImanageTokenBundle> RefreshAsync(string server, string clientId, string refreshToken, CancellationToken cancellationToken) =>
        TokenAsync(server, new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken, ["client_id"] = clientId,
        }, cancellationToken);

    private async Task<ImanageTokenBundle> TokenAsync(string server, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using HttpResponseMessage answer = await _http.PostAsync(server.TrimEnd('/') + "/auth/oauth2/token", new FormUrlEncodedContent(form), cancellationToken).ConfigureAwait(false);
        string body = await answer.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!answer.IsSuccessStatusCode)
        {
            // invalid_grant and the like: the code or refresh token is no longer any good.
            throw new UnauthorizedAccessException($"iManage turned the sign-in away (HTTP {(int)answer.StatusCode}): {body}");
        }

        using JsonDocument json = JsonDocument.Parse(body);
        JsonElement root = json.RootElement;
        // A missing refresh_token falls back to the token that was sent, so on refresh the old one
        // stays in use and on code redemption it becomes the empty string; a missing expires_in
        // counts as 1800 seconds.
        return new ImanageTokenBundle(
            root.GetProperty("access_token").GetString()!,
            root.TryGetProperty("refresh_token", out JsonElement refresh) ? refresh.GetString()! : form.GetValueOrDefault("refresh_token", string.Empty),
            root.TryGetProperty("expires_in", out JsonElement expires) ? expires.GetInt32() : 1800);
    }
}
