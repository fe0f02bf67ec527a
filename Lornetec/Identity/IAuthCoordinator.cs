using Lornetec.Utilities.NetStandard;

namespace Lornetec.Identity;

/// <summary>One place that hands out tokens for the signed-in account and signs it out.</summary>
public interface IAuthCoordinator
{
    Task<Result<AuthResult, AuthFailureReason>> AcquireAsync(
        IReadOnlyCollection<string> scopes, IdentityAuthContext context, CancellationToken cancellationToken);

    /// <summary>Signs out the account with this home account id, or every account for null.</summary>
    Task<Result<int, AuthFailureReason>> SignOutAsync(string? homeAccountId, CancellationToken cancellationToken);
}
