namespace Lornetec.Dms.Imanage.Auth;

/// <summary>Holds each server and client's tokens, renewing the access token when it runs out.</summary>
public interface IImanageTokenManager
{
    /// <summary>An access token still good; throws UnauthorizedAccessException when there is none and none can be had.</summary>
    Task<string> GetValidAccessTokenAsync(string server, string clientId, CancellationToken cancellationToken);

    ImanageTokens? CurrentTokens(string server, string clientId);

    /// <summary>
    /// Renews the access token when <paramref name="shouldReplace"/> says the tokens held are still the ones that
    /// were turned away; otherwise (another call renewed them meanwhile) answers the one held.
    /// </summary>
    Task<string> RefreshFreshAsync(string server, string clientId, Func<ImanageTokens?, bool> shouldReplace, CancellationToken cancellationToken);

    void ClearTokenState(string server, string clientId);

    void SetTokenBundle(string server, string clientId, ImanageTokenBundle bundle);
}
