namespace Lornetec.Dms.Imanage.Auth;

/// <summary>The tokens held for one server and client: the access token, what renews it, and when it runs out.</summary>
public sealed record ImanageTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);
