namespace Lornetec.HttpListener.Create.Controllers;

using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Who, if anyone, is signed in to Microsoft 365 -- the answer the web page reads to say which account
/// is in use and whether a sign-in is needed -- and the sign-in itself, whose interactive half
/// (<see cref="PaneOnly" />) runs only in Create's embedded pane.
/// </summary>
[Route("create/v1/account")]
[ApiController]
public sealed class AccountController : ControllerBase
{
    private readonly CreateSystems _systems;
    private readonly CreateHostContext _host;

    public AccountController(CreateSystems systems, CreateHostContext host)
    {
        this._systems = systems;
        this._host = host;
    }

    /// <summary>
    /// Unlike SignIn, reading the state is not limited to the pane.
    /// </summary>
    [HttpGet]
    [ProducesResponseType<AccountState>(StatusCodes.Status200OK)]
    public async Task<ActionResult<AccountState>> Get(CancellationToken cancellationToken) =>
        this.Ok(await this.StateAsync(cancellationToken));

    /// <summary>
    /// Opens the interactive Microsoft 365 sign-in and returns the account's state once it has
    /// finished (see <see cref="IAppActions.SignInAsync" />). Answers a conflict where there is no
    /// app to sign in through, and while a sign-in is already open.
    /// </summary>
    [HttpPost("sign-in")]
    [PaneOnly]
    [ProducesResponseType<AccountState>(StatusCodes.Status200OK)]
    public async Task<ActionResult<AccountState>> SignIn(CancellationToken cancellationToken)
    {
        IAppActions? app = this._host.App;
        // A host without an app cannot sign in, so this is answered as a conflict instead of
        // failing.
        if (app == null)
        {
            return this.Conflict(new CreateError
            {
                Code = "signInUnavailable",
                Message = "This runs without the Lornetec Create app, so there is no Microsoft 365"
                    + " sign-in here.",
            });
        }

        // A second sign-in is refused while one is showing, so the user is pointed to the open
        // window.
        if (app.SigningIn)
        {
            return this.Conflict(new CreateError
            {
                Code = "signInShowing",
                Message = "A Microsoft sign-in window is already open on your desktop. Finish signing in there.",
            });
        }

        // Waits for the sign-in to finish, so the state returned afterwards shows the account it
        // left signed in.
        await app.SignInAsync(cancellationToken).ConfigureAwait(false);
        return this.Ok(await this.StateAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>What the Create needs of the account for its Microsoft 365 files: who is
    /// signed in, whether Microsoft 365 is needed at all, whether the Create files there, whether
    /// this Create can run the sign-in itself, whether one is running, and the link an approval
    /// of the sign-in is asked for at.</summary>
    private async Task<AccountState> StateAsync(CancellationToken cancellationToken)
    {
        ICreateSettings settings = this._host.Settings;
        IAppActions? app = this._host.App;
        // Without an app, no one is reported as signed in.
        var signedInAs = app == null ? null : await app.WhoIsSignedInAsync(cancellationToken).ConfigureAwait(false);
        bool needed = Microsoft365Use.Any(this._systems.Dms, settings);
        bool filesToMicrosoft365 = Microsoft365Use.Filing(this._systems.Dms);
        // The same condition that makes SignIn answer signInUnavailable, so the page can hide the
        // button up front.
        bool canSignIn = this._host.App != null;
        bool signingIn = this._host.App?.SigningIn == true;

        // Only a connection whose System is exactly "microsoft365" is used, the first if there are
        // several. With none, the link is null.
        string? approvalLink = this._host.App?.Connections.FirstOrDefault(connection => connection.System == "microsoft365")
            ?.ApprovalLink;
        return new AccountState(
            signedInAs,
            needed,
            filesToMicrosoft365,
            canSignIn,
            signingIn,
            approvalLink);
    }
}

/// <summary>The state of the Microsoft 365 account, from the point of view of what the Create
/// wants to use it for.</summary>
public sealed record AccountState(
    string? SignedInAs,
    bool Needed,
    bool FilesToMicrosoft365,
    bool CanSignIn,
    bool SigningIn,
    string? ApprovalLink = null);
