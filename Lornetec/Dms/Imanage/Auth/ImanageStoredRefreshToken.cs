namespace Lornetec.Dms.Imanage.Auth;

/// <summary>A refresh token kept between runs, with when it was saved.</summary>
public sealed record ImanageStoredRefreshToken(string RefreshToken, DateTimeOffset SavedAt);
