/*
 * Gets Microsoft 365 access tokens through an auth coordinator, either silently or interactively,
 * and keeps the result as account, tenant, roles, a message for the user and, when consent is
 * missing, an admin approval link. Both token methods run through ObtainAsync. It rejects a token
 * from any tenant other than the one the tenant delegate names, and signs that account out. When a
 * silent request fails while an account is signed in, its scopes are remembered, so the next
 * interactive request also asks for them along with the sign-in scopes and those in use.
 * Classified failures and interactive successes are sent to telemetry under a pseudonymised
 * connection id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Telemetry;
using Lornetec.Identity;
using Lornetec.Utilities.NetStandard;
using log4net;

namespace WellaNor.App;

/// <summary>
/// Signs in to Microsoft 365, keeping the signed-in account, its roles and, when sign-in does not
/// work out, the problem to show and any admin approval link.
/// </summary>
internal sealed class M365SignIn
{
    /// <summary>
    /// EffectiveScopes always includes these, so every interactive request asks for at least
    /// User.Read.
    /// </summary>
    public static readonly string[] SignInScopes = ["User.Read"];

    private static readonly ILog Log = LogManager.GetLogger(typeof(M365SignIn));
    private readonly IAuthCoordinator auth;
    /// <summary>
    /// Called after each acquisition, so a changed tenant applies from the next request. Null
    /// accepts any tenant, and the approval link then uses "organizations".
    /// </summary>
    private readonly Func<string?> tenant;
    /// <summary>
    /// When null, the approval link falls back to CreateEntraApp.Current.
    /// </summary>
    private readonly string? clientId;
    private readonly string m365AuthorityHost;
    private readonly string registrationLabel;

    public const string PublicAuthority = "https://login.microsoftonline.com";

    public string Label => registrationLabel;
    public string? Account { get; private set; }

    /// <summary>
    /// The tenant the signed-in account is actually in, from its token.
    /// </summary>
    public string? TenantId { get; private set; }
    public string? AccountId { get; private set; }

    /// <summary>The app roles the token carried.</summary>
    public IReadOnlyList<string> Roles { get; private set; } = [];
    public string? Problem { get; private set; }
    /// <summary>
    /// Set only for consent failures and cleared only by a successful acquisition.
    /// </summary>
    public string? ApprovalLink { get; private set; }

    /// <summary>Scopes in use elsewhere, asked for along with the sign-in scopes.</summary>
    public Func<IReadOnlyCollection<string>> InUse { get; set; } = () => [];

    /// <summary>
    /// Where sign-in outcomes are reported, and the connection they are reported for. The connection
    /// id is pseudonymised before it is sent.
    /// </summary>
    public (ICreateTelemetry Telemetry, string Connection) Telemetry { get; set; } = (NoTelemetry.Instance, "default");
    /// <summary>
    /// Compared case-insensitively and locked on itself wherever it is read or written. It only
    /// grows, and only when a silent request fails while an account is signed in.
    /// </summary>
    private readonly HashSet<string> grantedScopes = new(StringComparer.OrdinalIgnoreCase);

    public M365SignIn(
        IAuthCoordinator auth,
        Func<string?> tenant,
        string label = "Microsoft 365",
        string? clientId = null,
        string authorityHost = PublicAuthority)
    {
        this.auth = auth;
        this.tenant = tenant;
        this.clientId = clientId;
        this.m365AuthorityHost = authorityHost;
        registrationLabel = label;
    }

    public Task<string?> TokenSilentAsync(IReadOnlyList<string> scopes) =>
        ObtainAsync(scopes, IntPtr.Zero, interactive: false);

    public Task<string?> TokenInteractiveAsync(IReadOnlyList<string> scopes, IntPtr parent)
    {
        var all = new List<string>();
        // Effective scopes come first, then the requested ones, with duplicates dropped regardless
        // of case: effective ["User.Read"] plus requested ["user.read", "Files.Read"] gives
        // ["User.Read", "Files.Read"].
        all.AddRange(EffectiveScopes().Union(scopes, StringComparer.OrdinalIgnoreCase));
        return ObtainAsync(all, parent, interactive: true);
    }

    /// <summary>
    /// True when signed in but no token can be had silently for every scope asked for so far.
    /// </summary>
    public async Task<bool> NeedsMoreAsync()
    {
        // With no account, no silent attempt is made, so a signed-out user is never reported as
        // needing more.
        if (Account is null)
        {
            return false;
        }

        // The silent attempt has side effects: on a consent failure it sets Problem and
        // ApprovalLink and sends telemetry.
        return await TokenSilentAsync(EffectiveScopes()).ConfigureAwait(false) is null;
    }

    /// <summary>
    /// The sign-in scopes, those in use and those asked for before.
    /// </summary>
    private string[] EffectiveScopes()
    {
        lock (grantedScopes)
        {
            // Rebuilt on every call, so changes to InUse or to the remembered scopes show up
            // immediately.
            return SignInScopes.Union(InUse(), StringComparer.OrdinalIgnoreCase)
                .Union(grantedScopes, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>
    /// A personal Microsoft account, which the work features cannot use.
    /// </summary>
    internal static bool Personal(Result<AuthResult, AuthFailureReason>.Failure failure) =>
        new[] { failure.Message, failure.Cause?.Message ?? "" }.Any(message =>
            message.Contains("AADSTS500200", StringComparison.Ordinal) ||
            message.Contains("AADSTS50020", StringComparison.Ordinal) &&
                message.Contains("live.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An account from an organisation this app cannot sign in to.
    /// </summary>
    internal static bool FromAnotherOrganisation(Result<AuthResult, AuthFailureReason>.Failure failure)
    {
        // Checks the failure message and its inner cause. AADSTS50020 also matches Personal when
        // live.com is present, which is why ObtainAsync tests Personal first.
        return new[] { "AADSTS50020", "AADSTS90072", "AADSTS50034" }
            .Any(code => failure.Message.Contains(code, StringComparison.Ordinal) ||
                         failure.Cause?.Message.Contains(code, StringComparison.Ordinal) == true);
    }

    public async Task SignOutAsync()
    {
        // Local state is cleared even when the coordinator reports a failure, which is only
        // logged.
        var result = await auth.SignOutAsync(null, CancellationToken.None).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            Log.Warn($"Sign-out did not complete: {result}");
        }

        Account = AccountId = null;
        Roles = [];
        Problem = null;
    }

    public const string PersonalAccount =
        "That's a personal Microsoft account. WellaNor's Microsoft 365 features need a work or school account. "+
        "Without one, use folders on this computer instead.";

    /// <summary>
    /// Sends a SignIn.Failed event whose reason is one of the short codes used in ObtainAsync.
    /// </summary>
    private void Failed(string reason) => Telemetry.Telemetry.Track(TelemetryEvent.Of("SignIn.Failed",
        ("connection", Pseudonym.Of(Telemetry.Connection)), ("reason", reason)));

    /// <summary>The words behind these, told once so they say the same thing every time.</summary>
    private string ForOrganisation() => Label == "Microsoft 365" ? "your firm's Microsoft 365 account" : $"a {Label} account";
    /// <summary>
    /// With the default label, both helpers give the same phrase. With label "Work" they give "a
    /// Work account" and "your Work account".
    /// </summary>
    private string Perhaps() => Label == "Microsoft 365" ? "your firm's Microsoft 365 account" : $"your {Label} account";

    private async Task<string?> ObtainAsync(
        IReadOnlyCollection<string> scopes, IntPtr parent, bool interactive)
    {
        // UserInitiated follows the interactive flag, so a silent call is never marked as
        // user-initiated.
        var context = new IdentityAuthContext
        {
            ParentWindowHandle = parent,
            AllowInteractive = interactive,
            UserInitiated = interactive
        };

        // Started before the call, so the elapsed time sent on an interactive success covers the
        // whole acquisition.
        var request = TelemetryTimer.Start();
        var result = await auth.AcquireAsync(scopes, context, CancellationToken.None)
            .ConfigureAwait(false);
        var wantedTenant = tenant();
        if (result.ValueOrDefault is { } token)
        {
            // A token from the wrong tenant signs out only that token's account, clears local
            // state and returns null rather than the token.
            if (wantedTenant is not null && !string.Equals(
                    token.TenantId, wantedTenant, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"{Label}: {token.Username} is in tenant {token.TenantId}, not {wantedTenant}; signed out");
                await auth.SignOutAsync(token.HomeAccountId, CancellationToken.None)
                    .ConfigureAwait(false);
                Account = AccountId = null;
                Roles = [];
                Problem = $"{token.Username} is not {ForOrganisation()}. Sign in with {Perhaps()}.";
                Failed("wrongTenant");
                return null;
            }

            Account = token.Username;
            AccountId = token.HomeAccountId;
            TenantId = token.TenantId;
            // A token without roles leaves an empty list rather than null.
            Roles = token.Roles ?? [];
            Problem = null;
            ApprovalLink = null;
            if (interactive)
            {
                Telemetry.Telemetry.Track(TelemetryEvent.Of("SignIn.Done",
                    ("connection", Pseudonym.Of(Telemetry.Connection)), ("interactive", true), ("ms", request.Elapsed)));
            }

            return token.AccessToken;
        }

        // Interactive failures are logged. Silent ones with an account signed in record their
        // scopes instead.
        if (interactive)
        {
            Log.Warn($"Sign-in did not complete: {result}");
        }
        else if (Account is not null)
        {
            // Remembered so that the next interactive sign-in asks for these scopes too.
            lock (grantedScopes) { grantedScopes.UnionWith(scopes); }
        }

        // Order matters. Consent is handled for silent and interactive requests alike, and
        // Personal is tested before FromAnotherOrganisation. Any other silent failure leaves
        // Problem unchanged and sends nothing.
        switch (result)
        {
            case Result<AuthResult, AuthFailureReason>.Failure { Reason: AuthFailureReason.ConsentRequired }:
                Problem = $"{Label} needs your IT team to approve WellaNor before anyone can sign in.";
                // With the default host and no tenant, this gives
                // "{host}/organizations/adminconsent?client_id=" followed by the client id.
                ApprovalLink = $"{m365AuthorityHost}/{wantedTenant ?? "organizations"}/adminconsent?client_id={this.clientId ?? CreateEntraApp.Current}";
                Failed("consentRequired");
                break;
            case Result<AuthResult, AuthFailureReason>.Failure failure when interactive && Personal(failure):
                Problem = PersonalAccount;
                Failed("personalAccount");
                break;
            case Result<AuthResult, AuthFailureReason>.Failure failure when interactive
                                                                         && FromAnotherOrganisation(failure):
                Problem = $"That account is not {ForOrganisation()}. Sign in with {Perhaps()}.";
                Failed("wrongTenant");
                break;
            case Result<AuthResult, AuthFailureReason>.Failure failure when interactive:
                Problem = $"Signing in to {Label} did not finish. Try again, with {Perhaps()}.";
                // Only NetworkUnavailable is reported separately. All other reasons are reported
                // as "other".
                Failed(failure.Reason is AuthFailureReason.NetworkUnavailable ? "network" : "other");
                break;
            // A cancelled interactive sign-in shows no message but is still tracked as a failure
            // with reason "cancelled".
            case Result<AuthResult, AuthFailureReason>.CancelledResult when interactive:
                Problem = null;
                Failed("cancelled");
                break;
        }

        // Every path that does not return a token ends here with null, whether or not Problem was
        // set.
        return null;
    }
}
