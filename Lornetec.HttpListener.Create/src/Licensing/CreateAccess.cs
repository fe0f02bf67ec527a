using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Licensing;

/// <summary>
/// Turns what the service knows - the licence the computer holds, the firm policy and the
/// signed-in caller's roles - into the refusal a request for the template owner's tools, the
/// library, publishing or approving gets back when it lacks the access for it, or null.
/// </summary>
/// <remarks>
/// One place every tool asks, rather than each restating the same reading and phrasing it
/// differently. Refusals are structured errors with stable codes, never exceptions.
/// </remarks>
public static class CreateAccess
{
    /// <summary>How long a request waits for the licence to settle or be renewed.</summary>
    public static readonly TimeSpan LicenceWait = TimeSpan.FromSeconds( 15 );

    /// <summary>
    /// The single refusal every licensing path returns when the service holds no licence that
    /// allows creation, checked before any per-tool role.
    /// </summary>
    /// <remarks>
    /// While the licence is initialising it waits up to <see cref="LicenceWait"/> for it to settle,
    /// and when it is not licensed it asks the library to try a renewal before refusing.
    /// Returns null when licensed.
    /// </remarks>
    public static async Task<CreateError?> LicenceRefusalAsync( ICreateLicence licence, CancellationToken cancellationToken )
    {
        // One deadline covers both the wait for initialisation and the renewal. If settling takes
        // 10 of the 15 seconds, the renewal has about 5 left.
        var deadline = DateTime.UtcNow + LicenceWait;

        // The licence is polled every 100 ms. If it is still initialising at the deadline, the
        // code falls through to whatever Status reports.
        while ( licence.Initializing && DateTime.UtcNow < deadline )
        {
            // Cancellation throws OperationCanceledException out of this method rather than
            // becoming a refusal.
            await Task.Delay( 100, cancellationToken ).ConfigureAwait( false );
        }

        // A renewal is asked for only when Status is not already licensed.
        var licensed = licence.Status.Licensed
            || ( await RenewedAsync( licence, deadline - DateTime.UtcNow, cancellationToken ).ConfigureAwait( false ) );

        return licensed
            ? null
            : new CreateError
            {
                Code = "notLicensed",
                Message = "Lornetec Create is not licensed on this computer. Activate it in Settings, General and licensing.",
            };
    }

    /// <summary>
    /// Settles the renewal with whatever of the wait is left, reporting still unlicensed when
    /// the wait runs out.
    /// </summary>
    private static async Task<bool> RenewedAsync( ICreateLicence licence, TimeSpan wait, CancellationToken cancellationToken )
    {
        try
        {
            // WaitAsync rejects negative timeouts other than infinite, so an expired wait is
            // clamped to zero. That times out at once unless the renewal has already finished.
            // Timing out does not stop the renewal itself.
            return ( await licence.RenewBeforeRefusingAsync()
                .WaitAsync( wait > TimeSpan.Zero ? wait : TimeSpan.Zero, cancellationToken )
                .ConfigureAwait( false ) ).Licensed;
        }
        catch ( TimeoutException )
        {
            // Only a timeout counts as still unlicensed. Cancellation and the renewal's own
            // exceptions propagate.
            return false;
        }
    }

    /// <summary>Codes of the refusals given here.</summary>
    public const string OwnerToolsOff = "ownerToolsOff";

    public const string SignInForOwnerTools = "signInForOwnerTools";

    public const string NotTemplateOwner = "notTemplateOwner";

    public const string SignInToApprove = "signInToApprove";

    public const string NotApprover = "notApprover";

    /// <summary>
    /// Why a request referring to the template owner's area is refused by the policy, or null to proceed.
    /// </summary>
    /// <remarks>
    /// The policy's off-switch controls no role: an off area refuses even a caller who could use it.
    /// </remarks>
    public static CreateError? OwnerToolsRefusal( ICreatePolicy policy )
    {
        // Only OwnerToolsAllowed is consulted here. Roles and sign-in play no part.
        return policy.OwnerToolsAllowed
            ? null
            : new CreateError
            {
                Code = OwnerToolsOff,
                Message = "Your organisation has turned off the template owner's tools on this computer.",
            };
    }

    /// <summary>
    /// Why a request referring to the template library is refused for this caller on this
    /// computer, or null to proceed.
    /// </summary>
    /// <remarks>
    /// Refused by the policy's off-switch first, since it controls no role: an off library
    /// refuses even a caller who could use it.
    /// </remarks>
    public static CreateError? OwnerToolsRefusal( CreateHostContext host )
    {
        // The library accepts either role. A caller who holds neither still gets NotTemplateOwner.
        return RoleRefusal( host,
            roles => CreateRoles.IsTemplateOwner( roles ) || CreateRoles.IsApprover( roles ),
            "The template library needs the Template owner, Approver or Create administrator role in Lornetec Create, which your account does not have. Your IT team gives it in Microsoft Entra." );
    }

    /// <summary>
    /// <see cref="OwnerToolsRefusal(CreateHostContext)"/> across the libraries a request may be for.
    /// </summary>
    /// <remarks>
    /// With several libraries, a role refusal for the connected one is lifted when any other
    /// library would not refuse the caller; the policy's off-switch is never lifted.
    /// </remarks>
    public static CreateError? OwnerToolsRefusal( CreateHostContext host, TemplateCatalogue libraries )
    {
        // This is the refusal for the connected library. The test below decides whether another
        // library lifts it.
        var refusal = OwnerToolsRefusal( host );

        // Skip(1) passes over the first member, taken as the one already checked. Example: with
        // three libraries, if the first refuses with NotTemplateOwner and the second would not
        // refuse, the result is null. A sign-in refusal is lifted the same way. Only OwnerToolsOff
        // never is, and For keeps the same policy, so every library would give it anyway.
        return refusal is not null
            && libraries.Several
            && refusal.Code != OwnerToolsOff
            && !libraries.Members.Skip( 1 ).All( library => OwnerToolsRefusal( For( host, library ) ) is not null )
            ? null
            : refusal;
    }

    /// <summary>
    /// The host whose connection and roles a request naming the given library is answered
    /// under, the host itself unless that is another library's.
    /// </summary>
    public static CreateHostContext For( CreateHostContext host, TemplateCatalogue.Member library )
    {
        // A primary library without a connection of its own is answered under the host unchanged.
        if ( library.Primary && library.Entry.Connection is null )
        {
            return host;
        }

        var connection = library.Entry.Connection;
        // Without an app the copy keeps App null, which RoleRefusal treats as no role applying.
        // For the primary library LibraryOnMicrosoft365 stays null, so the settings decide. For
        // any other it is true exactly when LibraryLocation.FolderOf finds no folder in its
        // location.
        var app = host.App is null
            ? null
            : new ConnectionScopedApp( host.App, connection )
            {
                LibraryOnMicrosoft365 = library.Primary ? null : LibraryLocation.FolderOf( library.Entry.Location ) is null,
            };

        // The with expression copies the host and changes only App, so policy and settings stay
        // the host's.
        return host with { App = app };
    }

    /// <summary>
    /// Why publishing is refused here, or null to proceed: the publisher's own gate, with the
    /// role phrased for publishing rather than for the gallery.
    /// </summary>
    public static CreateError? AuthoringRefusal( CreateHostContext host )
    {
        // Only the Template owner test counts here, so an approver may use the library but not
        // publish.
        return RoleRefusal( host,
            CreateRoles.IsTemplateOwner,
            "Publishing needs the Template owner or Create administrator role in Lornetec Create, which your account does not have. Your IT team gives it in Microsoft Entra." );
    }

    /// <summary>
    /// The shared end of refusal computation: the firm's off-switch, then whether roles apply
    /// at all - a signed-in app, a library on Microsoft 365, more than one seat - and then
    /// whether the caller holds the required role, in that order.
    /// </summary>
    private static CreateError? RoleRefusal(
        CreateHostContext host, Func<IReadOnlyCollection<string>, bool> holds, string lacks )
    {
        // The off-switch is checked before the app, so it refuses even where no role would apply.
        var refusal = OwnerToolsRefusal( host.Policy );

        if ( refusal is not null )
        {
            return refusal;
        }

        var app = host.App;

        // A per-library answer on a ConnectionScopedApp wins. Without one, the settings say
        // whether the template library is on Microsoft 365.
        if ( app is null
            || !( app is ConnectionScopedApp { LibraryOnMicrosoft365 : { } onMicrosoft365 }
                ? onMicrosoft365
                : Microsoft365Use.TemplateLibrary( host.Settings ) ) )
        {
            // No app to read roles from, or a library not on Microsoft 365: no role applies.
            return null;
        }

        if ( CreateSettingKeys.IsOneSeat( host.Settings ) )
        {
            // A one-seat computer has no directory to read roles from.
            return null;
        }

        // Null roles mean no signed-in account and get the sign-in refusal. An empty collection is
        // passed to holds like any other.
        var roles = app.Roles;

        return roles is null
            ? new CreateError
              {
                  Code = SignInForOwnerTools,
                  Message = "Sign in to Microsoft 365 to use the template owner's tools: your organisation gives them to its template owners and Create administrators.",
              }
            : holds( roles )
                ? null
                : new CreateError
                  {
                      Code = NotTemplateOwner,
                      Message = lacks,
                  };
    }

    /// <summary>
    /// Why approving is refused for the caller, or null to proceed: the caller must be signed
    /// in and hold the Approver role.
    /// </summary>
    public static CreateError? ApproverRefusal( IAppActions? app )
    {
        // A null app and null roles are treated alike. Unlike RoleRefusal, approving is not
        // subject to the policy's off-switch, the Microsoft 365 check or the one-seat setting.
        var roles = app?.Roles;

        return roles is null
            ? new CreateError
              {
                  Code = SignInToApprove,
                  Message = "Sign in to Microsoft 365 to approve: your organisation gives approval to its approvers and Create administrators.",
              }
            : CreateRoles.IsApprover( roles )
                ? null
                : new CreateError
                  {
                      Code = NotApprover,
                      Message = "Approving needs the Approver or Create administrator role in Lornetec Create, which your account does not have. Your IT team gives it in Microsoft Entra.",
                  };
    }
}
