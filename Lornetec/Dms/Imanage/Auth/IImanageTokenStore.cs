namespace Lornetec.Dms.Imanage.Auth;

/// <summary>Keeps each server and client's refresh token between runs.</summary>
public interface IImanageTokenStore
{
    bool TryGetRefreshToken(string server, string clientId, out ImanageStoredRefreshToken token);

    void SaveRefreshToken(string server, string clientId, string refreshToken);

    void Remove(string server, string clientId);
}
