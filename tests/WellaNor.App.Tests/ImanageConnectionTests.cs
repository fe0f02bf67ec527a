/*
 * Exercises ImanageConnection against a local iManage Work server started from an in-memory
 * ImanageWorkStore for each test instance. InitializeAsync seeds two libraries and a user with
 * access to ACTIVE, then starts the server. DisposeAsync stops the server and deletes the token
 * folder. SignedInAsync performs the browser step of OAuth without following redirects, then
 * redeems the code and stores the tokens. It checks the connection before any test call.
 */
using Lornetec.Dms.Imanage.Auth;
using Lornetec.Dms.Imanage.Rest;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using Microsoft.AspNetCore.Builder;
using Stubs.ImanageWork;

namespace WellaNor.App.Tests;

/// <summary>ImanageConnection against the iManage Work stand-in on a free loopback port.</summary>
public sealed class ImanageConnectionTests : IAsyncLifetime
{
    private readonly ImanageWorkStore _work = new();
    /// <summary>
    /// Token store folder, unique to each test instance and removed in DisposeAsync.
    /// </summary>
    private readonly string _tokens = Directory.CreateTempSubdirectory("wellanor-imanage-").FullName;
    private WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        _work.AddLibrary("ACTIVE");
        _work.AddLibrary("SECRET");
        _work.AddUser("alice", "Alice Smith", "ACTIVE");
        _app = await ImanageWorkServer.StartAsync(_work);
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_tokens, recursive: true);
    }

    // Signed in as the login sheet does it: the server's sign-in page gives a code, redeemed for tokens.
    private async Task<ImanageConnection> SignedInAsync()
    {
        // Server is the first URL the app listens on, so the port chosen at start-up is the one
        // used.
        FirmConnection firm = new() { Id = "work", System = "imanage", Label = "iManage", Server = _app.Urls.First(), Library = "ACTIVE", ClientId = "wellanor-tests" };
        ImanageOAuthClient oauth = new(null, null, null, null);
        DpapiImanageTokenStore store = new(new ImanageTokenStorePathProvider(_tokens));
        ImanageTokenManager tokens = new(store, oauth);
        using HttpClient browser = new(new HttpClientHandler { AllowAutoRedirect = false });
        using HttpResponseMessage landed = await browser.GetAsync(oauth.AuthorizeUrl(firm.Server!, firm.ClientId!) + "&username=alice");
        // The code is the text after "code=" in the redirect's query.
        string code = landed.Headers.Location!.Query.Split("code=")[1];
        tokens.SetTokenBundle(firm.Server!, firm.ClientId!, await oauth.RedeemCodeAsync(firm.Server!, firm.ClientId!, code, default));
        ImanageConnection connection = new(firm, oauth, tokens, store, new ImanageRestClient());
        await connection.CheckAsync(default);
        return connection;
    }

    [Fact]
    public async Task FilesADocumentAndANewVersionAndReadsEachBack()
    {
        ImanageConnection connection = await SignedInAsync();
        // After the check in SignedInAsync, SignedInAs holds the login and Problem is null.
        Assert.Equal(("alice", null), (connection.SignedInAs, connection.Problem));

        ImanageFolder folder = await connection.MakeFolderAsync(_work.AddWorkspace("ACTIVE", "Smith v Jones", "C001", "M042"), "Correspondence", default);
        string first = await connection.FileAsync("ACTIVE", folder.Id, null, [1, 2, 3], default);
        string second = await connection.FileVersionAsync(first, null, [4, 5], default);

        // Ids end in a version suffix: dropping the last two characters and appending ".2" turns
        // an id like ACTIVE!1.1 into ACTIVE!1.2.
        Assert.Equal(first[..^2] + ".2", second);
        Assert.Equal([1, 2, 3], await connection.ReadAsync(first, default));
        Assert.Equal([4, 5], await connection.ReadAsync(second, default));
        // The folder lists one document, under its newest version id.
        Assert.Equal(first[..^2] + ".2", Assert.Single(await connection.DocumentsAsync(folder.Id, default)).Id);
    }

    [Fact]
    public async Task RefusedCallsCarryTheWordsShownAndASpentSessionIsSignedOut()
    {
        ImanageConnection connection = await SignedInAsync();

        string secret = _work.AddWorkspace("SECRET", "Hidden matter");
        // The user has no access to the SECRET library, so the server answers 403. The message
        // names the folder, the next step, and the HTTP and iManage codes.
        var refused = await Assert.ThrowsAsync<ImanageRefusedException>(() => connection.MakeFolderAsync(secret, "Drafts", default));
        Assert.Equal("Your iManage account isn't allowed to make a Drafts folder in the matter's workspace. Ask your iManage administrator for access. (HTTP 403, iManage code FORBIDDEN)", refused.Message);

        await connection.SignOutAsync(default);
        // After sign-out a call throws the signed-out exception rather than a refusal, and
        // SignedInAs is cleared.
        await Assert.ThrowsAsync<ImanageSignedOutException>(() => connection.ReadAsync("ACTIVE!1.1", default));
        Assert.Null(connection.SignedInAs);
    }
}
