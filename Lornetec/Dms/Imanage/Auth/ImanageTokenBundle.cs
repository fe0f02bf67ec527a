namespace Lornetec.Dms.Imanage.Auth;

/// <summary>What the OAuth token endpoint issued.</summary>
public sealed record ImanageTokenBundle(string AccessToken, string RefreshToken, int ExpiresInSeconds);
