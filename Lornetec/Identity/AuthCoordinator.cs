/*
 * Hands out MSAL tokens for one profile through a single public client whose cache is persisted to
 * a file under local application data. AcquireAsync runs one caller at a time: it tries a silent
 * token for the first cached account and falls back to a sign-in window only when the context
 * allows one. The MSAL, network and cancellation failures it catches come back as Result values
 * with an AuthFailureReason. ClientAsync rebuilds the client whenever the client id, cloud or
 * authority sources read differently. SignOutAsync removes cached accounts without taking the
 * gate.
 */
using log4net;
using Lornetec.Utilities.NetStandard;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Lornetec.Identity;

/// <summary>
///     Tokens through MSAL for one application registration: silently from the persisted cache when
///     it can, with a sign-in window when the context allows one. One sign-in window at a time.
/// </summary>
public sealed class AuthCoordinator(IdentityClientProfile profile) : IAuthCoordinator, IDisposable
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(AuthCoordinator));
    /// <summary>
    /// One slot, so two callers can never open two sign-in windows or rebuild the client at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IPublicClientApplication? client;
    /// <summary>
    /// The client id, cloud and authority joined with bars when the client was built; a different
    /// join means the client is stale.
    /// </summary>
    private string? clientShape;

    public async Task<Result<AuthResult, AuthFailureReason>> AcquireAsync(
        IReadOnlyCollection<string> scopes, IdentityAuthContext context, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait throws to the caller and never
        // reaches the Release for a slot it never held.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var app = await ClientAsync().ConfigureAwait(false);
            // Only the first cached account is tried; any others are ignored here.
            var account = (await app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault();
            if (account is not null)
            {
                try
                {
                    return Ok(await app.AcquireTokenSilent(scopes, account)
                        .ExecuteAsync(cancellationToken).ConfigureAwait(false));
                }
                catch (MsalUiRequiredException required) when (context.AllowInteractive)
                {
                    // Reached only when prompting is allowed; otherwise the filter lets the
                    // exception through to the MsalException handler, where ReasonOf maps it.
                    Log.Info($"{profile.DisplayName}: a silent token was refused ({required.ErrorCode}); asking the user");
                }
            }
            else if (!context.AllowInteractive)
            {
                // No account and no prompt allowed, so it fails without contacting the service.
                return Result<AuthResult, AuthFailureReason>.Fail(
                    AuthFailureReason.InteractionRequired, "No account is signed in.");
            }

            Log.Info($"{profile.DisplayName}: interactive sign-in (asked by the user: {context.UserInitiated})");
            var interactive = app.AcquireTokenInteractive(scopes).WithPrompt(Prompt.SelectAccount);
            if (account is not null) interactive = interactive.WithAccount(account);
            // Zero means no parent, and the prompt is shown without an owner window.
            if (context.ParentWindowHandle != IntPtr.Zero)
                interactive = interactive.WithParentActivityOrWindow(context.ParentWindowHandle);
            return Ok(await interactive.ExecuteAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            return Result<AuthResult, AuthFailureReason>.Cancelled();
        }
        catch (MsalClientException cancelled) when (cancelled.ErrorCode == MsalError.AuthenticationCanceledError)
        {
            // Closing the sign-in window is reported as cancelled, not as a failure.
            return Result<AuthResult, AuthFailureReason>.Cancelled();
        }
        catch (MsalException refused)
        {
            // Comes after the two narrower handlers, so a user cancelling is never classed here.
            return Result<AuthResult, AuthFailureReason>.Fail(ReasonOf(refused), refused.Message, refused);
        }
        catch (HttpRequestException offline)
        {
            return Result<AuthResult, AuthFailureReason>.Fail(AuthFailureReason.NetworkUnavailable, offline.Message, offline);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<Result<int, AuthFailureReason>> SignOutAsync(string? homeAccountId, CancellationToken cancellationToken)
    {
        try
        {
            var app = await ClientAsync().ConfigureAwait(false);
            var removed = 0;
            foreach (var account in await app.GetAccountsAsync().ConfigureAwait(false))
            {
                if (homeAccountId is not null && account.HomeAccountId?.Identifier != homeAccountId) continue;
                await app.RemoveAsync(account).ConfigureAwait(false);
                removed++;
            }
            return Result<int, AuthFailureReason>.Ok(removed);
        }
        catch (MsalException failed)
        {
            return Result<int, AuthFailureReason>.Fail(AuthFailureReason.Failed, failed.Message, failed);
        }
    }

    /// <summary>
    /// A missing account gives empty strings; Roles is null without a claims principal, otherwise
    /// the values of every roles claim, possibly an empty list.
    /// </summary>
    private static Result<AuthResult, AuthFailureReason> Ok(AuthenticationResult token) =>
        Result<AuthResult, AuthFailureReason>.Ok(new AuthResult(
            token.AccessToken,
            token.Account?.Username ?? "",
            token.Account?.HomeAccountId?.Identifier ?? "",
            token.TenantId,
            token.ClaimsPrincipal?.FindAll("roles").Select(claim => claim.Value).ToList()));

    /// <summary>
    /// Arms are tried in order: the consent cases precede the general UI-required arm, so a
    /// consent-classed UI-required exception maps to ConsentRequired, not InteractionRequired.
    /// </summary>
    private static AuthFailureReason ReasonOf(MsalException refused) => refused switch
    {
        MsalUiRequiredException { Classification: UiRequiredExceptionClassification.ConsentRequired } =>
            AuthFailureReason.ConsentRequired,
        MsalServiceException service when service.Message.Contains("AADSTS65001", StringComparison.Ordinal)
                                          || service.Message.Contains("AADSTS90094", StringComparison.Ordinal) =>
            AuthFailureReason.ConsentRequired,
        MsalUiRequiredException => AuthFailureReason.InteractionRequired,
        { InnerException: HttpRequestException } => AuthFailureReason.NetworkUnavailable,
        MsalServiceException { ErrorCode: MsalError.RequestTimeout or MsalError.ServiceNotAvailable } =>
            AuthFailureReason.NetworkUnavailable,
        _ => AuthFailureReason.Failed,
    };

    /// <summary>The client for the profile as it reads now; rebuilt when its sources change.</summary>
    private async Task<IPublicClientApplication> ClientAsync()
    {
        var clientId = profile.ClientIdSource();
        var cloud = profile.CloudInstanceSource();
        var authority = profile.AuthorityOverrideSource?.Invoke();
        var shape = $"{clientId}|{cloud}|{authority}";
        // For example, if ClientIdSource starts returning another id, the joined string differs
        // and a new client replaces the old one.
        if (client is not null && shape == clientShape) return client;

        var builder = PublicClientApplicationBuilder.Create(clientId).WithRedirectUri("http://localhost");
        // Without an override the authority is the cloud's multi-organisation endpoint; with one,
        // the string is used as given.
        builder = authority is null
            ? builder.WithAuthority(cloud, AadAuthorityAudience.AzureAdMultipleOrgs)
            : builder.WithAuthority(authority);
        var app = builder.Build();

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornetec");
        Directory.CreateDirectory(folder);
        var cache = await MsalCacheHelper.CreateAsync(
            new StorageCreationPropertiesBuilder(profile.CacheFileName, folder).Build()).ConfigureAwait(false);
        // Every rebuilt client is bound to the same cache file, so tokens outlive rebuilds and
        // restarts.
        cache.RegisterCache(app.UserTokenCache);

        // Recorded only after the cache is bound, so a throw while building leaves the previous
        // client and shape in place.
        clientShape = shape;
        return client = app;
    }

    public void Dispose() => gate.Dispose();
}
