namespace Lornetec.Identity;

/// <summary>A token and the account it was issued to.</summary>
public sealed record AuthResult(
    string AccessToken,
    string Username,
    string HomeAccountId,
    string? TenantId,
    IReadOnlyList<string>? Roles);
