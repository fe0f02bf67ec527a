namespace Lornetec.Dms.Imanage.Auth;

/// <summary>Talks to an iManage Work server's OAuth endpoints.</summary>
public interface IImanageOAuthClient
{
    /// <summary>Where the sign-in page sends the browser once the user has signed in (the code is in its query).</summary>
    string RedirectUri { get; }

    /// <summary>The server's sign-in page for this client; it sends the browser on to the redirect address with a code.</summary>
    Uri AuthorizeUrl(string server, string clientId);

    /// <summary>The tokens for a code the sign-in page gave.</summary>
    Task<ImanageTokenBundle> RedeemCodeAsync(string server, string clientId, string code, CancellationToken cancellationToken);

    /// <summary>Fresh tokens for a refresh token.</summary>
    Task<ImanageTokenBundle> RefreshAsync(string server, string clientId, string refreshToken, CancellationToken cancellationToken);
}
