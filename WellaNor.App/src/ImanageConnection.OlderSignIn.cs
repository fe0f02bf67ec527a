/*
 * Signs in to the document server and reads from it for this connection. SignInAsync runs the
 * blocking SignIn on the thread pool, saves the issued tokens through _auth and passes the new
 * access token to OnSignedInAsync; a failed sign-in only sets Problem. The folder, survey and
 * username calls each get a token from GetValidAccessTokenAsync before calling _restClient. A
 * failed REST call becomes an exception from Refused, except in SurveyAsync, which returns it as
 * Problem text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.Auth;
using Lornetec.Dms.Imanage.Rest;
using Lornetec.HttpListener.Create.Services;

namespace WellaNor.App;

internal sealed partial class ImanageConnection : ISystemConnection, IImanageWork
{
    /// <summary>Run the sign-in off the calling thread and, once it succeeds, store the tokens it issued and
    /// let the connection act on the new session. A sign-in that fails leaves a problem to show instead.</summary>
    public async Task SignInAsync(CancellationToken cancellationToken)
    {
        // The token only stops the work from starting; once SignIn is running, it runs to the end.
        var outcome = await Task.Run(() => SignIn(), cancellationToken).ConfigureAwait(false);

        // Any outcome other than success sets Problem. "no reason given" is used when the outcome
        // is not an ImanageFailure or has no ErrorMessage.
        if (outcome is not ImanageSuccess<ImanageTokenBundle> success)
        {
            var reason = (outcome as ImanageFailure<ImanageTokenBundle>)?.ErrorMessage ?? "no reason given";
            Problem = $"Sign-in to {Label} didn't finish ({reason}). Sign in again to file there.";
            return;
        }

        // The tokens are saved before OnSignedInAsync runs, so they stay stored even if that
        // follow-up throws.
        _auth.SetTokenBundle(Server, ClientId, success.Result);
        await OnSignedInAsync(success.Result.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ImanageFolder>> GetFolderChildrenAsync(string folderId, CancellationToken cancellationToken = default)
    {
        var accessToken = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var outcome = await _restClient.GetFolderChildrenAsync(accessToken, Server, WorkApiVersionFor(folderId), folderId, cancellationToken).ConfigureAwait(false);

        if (outcome is not ImanageSuccess<WorkspaceChildInfo[]> success)
        {
            // A non-success outcome is expected to be an ImanageFailure; any other type would fail
            // this cast.
            throw Refused("list a folder's subfolders", (ImanageFailure)outcome, null);
        }

        var folders = new List<ImanageFolder>();
        // Only entries whose IsFolder is exactly true are kept; documents and other children are
        // dropped.
        folders.AddRange(success.Result.Where(o => o.IsFolder == true).Select(o => new ImanageFolder(o.ID, o.Name)));

        return folders;
    }

    /// <summary>Look over what the signed-in account can see: its libraries, the one it prefers and, in the
    /// chosen library, how many workspaces a search turns up.</summary>
    public async Task<ImanageSurvey> SurveyAsync(string? library, CancellationToken cancellationToken)
    {
        // Caps the search. A result of exactly 500 is reported as "more than 500", since the
        // server may have stopped at the cap.
        const int workspaceLimit = 500;

        var accessToken = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var (libraries, libraryNote) = await GetLibrariesAsync(accessToken, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<string> names = libraries.Select(o => o.Id).ToList();

        var preferred = Identify(libraries,
            await _restClient.GetPreferredLibraryAsync(accessToken, Server, cancellationToken).ConfigureAwait(false));
        var survey = new ImanageSurvey(names, preferred, Identify(libraries, library), libraryNote, null, null);

        string? picked = null;
        // If the requested library isn't visible, a single visible library replaces it and a note
        // is put before the count. For example, a request for A when only B is visible searches B.
        // With two or more visible libraries, the survey returns a CantSee problem and no search
        // is made. With none, this block is skipped.
        if (library != null && survey.Library == null && names.Count > 0)
        {
            if (names.Count > 1)
            {
                return survey with { Problem = CantSee(library, names) };
            }

            picked = $"Your iManage account can't see the {library} library, so Create picked {names[0]}, the only one it can see.";
            survey = survey with { Library = names[0] };
        }

        // Search order: the requested or substituted library, then the preferred one, then the
        // only one. With no request, no preference and 3 libraries, nothing is searched and the
        // user is asked to pick.
        var searchIn = survey.Library ?? preferred ?? (names.Count == 1 ? names[0] : null);
        if (searchIn == null)
        {
            return survey with
            {
                Found = names.Count == 0
                    ? "Signed in, but iManage listed no libraries for this account."
                    : $"Found {names.Count} libraries: pick the one your matters' workspaces are in.",
            };
        }

        // An empty filter dictionary means no filters are applied, and only the first batch of up
        // to workspaceLimit results is fetched.
        var outcome = await _restClient.SearchWorkspacesAsync(accessToken, Server, searchIn,
            new Dictionary<string, string>(StringComparer.Ordinal), workspaceLimit, 0, cancellationToken).ConfigureAwait(false);

        if (outcome is not ImanageSuccess<WorkspaceInfo[]> success)
        {
            // The refusal is reported through its message instead of being thrown, so the survey
            // still returns the libraries it found.
            return survey with { Problem = Refused("look in " + searchIn, (ImanageFailure)outcome, searchIn).Message };
        }

        var count = success.Result.Length;
        var found = count switch
        {
            1 => $"Found 1 workspace in {searchIn}.",
            0 => $"Found no workspaces in {searchIn}.",
            >= workspaceLimit => $"Found more than {workspaceLimit} workspaces in {searchIn}.",
            _ => $"Found {count} workspaces in {searchIn}.",
        };

        return survey with { Found = picked == null ? found : picked + " " + found };
    }

    /// <summary>Get an access token that is still good, telling a session that is gone from a server that
    /// cannot be reached.</summary>
    private async Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken)
    {
        var outcome = await _auth.GetValidAccessTokenAsync(Server, ClientId, cancellationToken).ConfigureAwait(false);

        if (outcome is ImanageSuccess<string> success)
        {
            return success.Result;
        }

        // Without a stored refresh token, the session is taken as ended: SignedInAs is cleared and
        // the caller must sign in again. With one, the failure is reported as the server being
        // unreachable.
        if (!_tokenStore.TryGetRefreshToken(Server, ClientId, out ImanageStoredRefreshToken _))
        {
            SignedInAs = null;
            throw new ImanageSignedOutException();
        }

        throw new ImanageRefusedException(Label + " could not be reached. Check you are connected, then try again.", null, null, false, null);
    }

    /// <summary>The signed-in user's name, asked of the server once and then remembered.</summary>
    public async Task<string> GetUsernameAsync(CancellationToken cancellationToken)
    {
        // Once cached, the name is returned without asking the server again.
        if (_username != null)
        {
            return _username;
        }

        var restClient = _restClient;
        var accessToken = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var userInfo = await restClient.GetUserInfoAsync(accessToken, Server, cancellationToken).ConfigureAwait(false);

        return _username = userInfo.Item2;
    }
}
