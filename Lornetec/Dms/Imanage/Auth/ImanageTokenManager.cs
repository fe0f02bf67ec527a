/*
 * Keeps the tokens of each server and client pair in memory and hands out access tokens, renewing
 * them through the OAuth client. GetValidAccessTokenAsync answers the held token while enough time
 * is left, and otherwise goes through RefreshFreshAsync. RefreshFreshAsync rechecks under a lock,
 * takes the refresh token from memory or else from the store, and records the new bundle with
 * SetTokenBundle. A refused refresh wipes the pair from both memory and store.
 */
using System.Collections.Concurrent;

namespace Lornetec.Dms.Imanage.Auth;

/// <summary>
/// Holds the tokens of every server and client in memory, keeps each refresh token in the store, and renews
/// an access token from its refresh token a minute before it runs out (or when the server turns it away).
/// </summary>
public sealed class ImanageTokenManager(IImanageTokenStore store, IImanageOAuthClient oauth) : IImanageTokenManager
{
    /// <summary>
    /// With one minute of margin, a token with 90 seconds left is answered as is, while one with 30
    /// seconds left is renewed.
    /// </summary>
    private static readonly TimeSpan Margin = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, ImanageTokens> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// One semaphore serves every pair, so only one renewal runs at a time, whichever server it is
    /// for.
    /// </summary>
    private readonly SemaphoreSlim _renewing = new(1, 1);

    public async Task<string> GetValidAccessTokenAsync(string server, string clientId, CancellationToken cancellationToken)
    {
        if (CurrentTokens(server, clientId) is { } held && held.ExpiresAt - Margin > DateTimeOffset.UtcNow)
        {
            return held.AccessToken;
        }

        return await RefreshFreshAsync(server, clientId, current => current is null || current.ExpiresAt - Margin <= DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
    }

    public ImanageTokens? CurrentTokens(string server, string clientId) => _held.GetValueOrDefault(Key(server, clientId));

    public async Task<string> RefreshFreshAsync(string server, string clientId, Func<ImanageTokens?, bool> shouldReplace, CancellationToken cancellationToken)
    {
        await _renewing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ImanageTokens? current = CurrentTokens(server, clientId);
            // Rechecked under the lock: a call that waited here while another renewed gets the
            // fresh token instead of spending the refresh token a second time.
            if (current is not null && !shouldReplace(current))
            {
                return current.AccessToken;
            }

            string? refresh = current?.RefreshToken;
            // The store is read only when nothing is held in memory for the pair, as at the start
            // of a run.
            if (refresh is null && store.TryGetRefreshToken(server, clientId, out ImanageStoredRefreshToken stored))
            {
                refresh = stored.RefreshToken;
            }

            if (string.IsNullOrEmpty(refresh))
            {
                throw new UnauthorizedAccessException("Not signed in to iManage Work.");
            }

            ImanageTokenBundle bundle;
            try
            {
                bundle = await oauth.RefreshAsync(server, clientId, refresh, cancellationToken).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                // The refresh token is spent: forget it so the next look says "signed out".
                ClearTokenState(server, clientId);
                // Only a refusal clears the pair; other failures, such as a network error, leave
                // memory and store as they were.
                throw;
            }

            SetTokenBundle(server, clientId, bundle);
            return bundle.AccessToken;
        }
        finally
        {
            _renewing.Release();
        }
    }

    public void ClearTokenState(string server, string clientId)
    {
        _held.TryRemove(Key(server, clientId), out _);
        store.Remove(server, clientId);
    }

    public void SetTokenBundle(string server, string clientId, ImanageTokenBundle bundle)
    {
        // ExpiresAt counts from the moment of saving: an expires_in of 1800 gives half an hour, so
        // with the margin the token is renewed after 29 minutes.
        _held[Key(server, clientId)] = new ImanageTokens(bundle.AccessToken, bundle.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(bundle.ExpiresInSeconds));
        // An empty refresh token is held in memory but not saved, so the store keeps whatever it
        // had before.
        if (bundle.RefreshToken.Length > 0)
        {
            store.SaveRefreshToken(server, clientId, bundle.RefreshToken);
        }
    }

    /// <summary>
    /// Matching is ordinal and only the trailing slash is trimmed, so the same server written in a
    /// different letter case gets an entry of its own.
    /// </summary>
    private static string Key(string server, string clientId) => server.TrimEnd('/') + "|" + clientId;
}
