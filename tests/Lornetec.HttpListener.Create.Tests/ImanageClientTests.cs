using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.Auth;
using Lornetec.Dms.Imanage.Rest;
using Microsoft.AspNetCore.Builder;
using Stubs.ImanageWork;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>The maker's iManage client against the iManage Work stand-in on a free loopback port.</summary>
public sealed class ImanageClientTests : IAsyncLifetime
{
    private const string Client = "wellanor-tests";
    private readonly ImanageWorkStore _work = new();
    private WebApplication _app = null!;
    private string _server = null!;
    private readonly ImanageRestClient _rest = new();

    public async Task InitializeAsync()
    {
        _work.AddLibrary("ACTIVE");
        _work.AddLibrary("SECRET");
        _work.AddUser("alice", "Alice Smith", "ACTIVE");
        _app = await ImanageWorkServer.StartAsync(_work);
        _server = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    // Sign in as the login sheet does: the server's sign-in page gives a code, the code is redeemed for tokens.
    private async Task<ImanageTokenManager> SignInAsync(string user)
    {
        using HttpClient browser = new(new HttpClientHandler { AllowAutoRedirect = false });
        ImanageOAuthClient oauth = new(null, null, null, null);
        Uri page = oauth.AuthorizeUrl(_server, Client);
        using HttpResponseMessage landed = await browser.GetAsync(page + "&username=" + user);
        string code = landed.Headers.Location!.Query.Split("code=")[1];
        ImanageTokenManager tokens = new(new DpapiImanageTokenStore(new ImanageTokenStorePathProvider(Path.GetTempPath())), oauth);
        tokens.SetTokenBundle(_server, Client, await oauth.RedeemCodeAsync(_server, Client, code, default));
        return tokens;
    }

    [Fact]
    public async Task SignedInUserFilesADocumentAndANewVersionAndReadsEachBack()
    {
        ImanageTokenManager tokens = await SignInAsync("alice");
        string token = await tokens.GetValidAccessTokenAsync(_server, Client, default);
        Assert.Equal("alice", await _rest.AccountIdAsync(_server, Client, token, default));

        string workspace = _work.AddWorkspace("ACTIVE", "Smith v Jones", "C001", "M042");
        var folder = Assert.IsType<ImanageSuccess<WorkspaceChildInfo>>(await _rest.CreateWorkspaceFolderAsync(token, _server, "ACTIVE", workspace, "Correspondence", default)).Result;
        string first = await _rest.CreateDocumentAsync(_server, Client, token, "ACTIVE", folder.Id, "letter.docx", "WORDX", "alice", [1, 2, 3], default);
        string second = await _rest.CreateVersionAsync(_server, Client, token, first, "letter.docx", "WORDX", "java-eng/java", [4, 5], default);

        Assert.EndsWith(".1", first);
        Assert.Equal(first[..^2] + ".2", second);
        Assert.Equal([4, 5], (await _rest.DownloadDocumentAsync(_server, Client, token, first[..^2], "java-eng/java", trustLength: true, maximumBytes: 100, default)).Bytes);
        Assert.Equal([1, 2, 3], (await _rest.DownloadDocumentAsync(_server, Client, token, first, "java-eng/java", trustLength: true, maximumBytes: 100, default)).Bytes);
        var listed = Assert.IsType<ImanageSuccess<WorkspaceChildInfo[]>>(await _rest.GetFolderDocumentsAsync(token, _server, "ACTIVE", folder.Id, default)).Result;
        Assert.Equal(second, Assert.Single(listed).Id);

        // Document classes: a class with subclasses must have one chosen.
        _work.AddClass("ACTIVE", "LTR", "Letter", null, "author");
        _work.AddClass("ACTIVE", "LTR-OUT", "Outgoing letter", "LTR");
        var letter = Assert.Single(Assert.IsType<ImanageSuccess<DocumentClassInfo[]>>(await _rest.GetClassesAsync(token, _server, "ACTIVE", default)).Result);
        Assert.Equal((true, "author"), (letter.SubclassRequired, Assert.Single(letter.RequiredFields)));

        // Past the read cap the document is refused rather than read.
        await Assert.ThrowsAsync<ImanageRestException>(() => _rest.DownloadDocumentAsync(_server, Client, token, first, "java-eng/java", trustLength: false, maximumBytes: 2, default));
    }

    [Fact]
    public async Task RefusedCallsCarryStatusAndCodeAndSpentTokensMeanSignedOut()
    {
        ImanageTokenManager tokens = await SignInAsync("alice");
        string token = await tokens.GetValidAccessTokenAsync(_server, Client, default);

        // A library the account can't see: the result-style call says 403 with iManage's code, the throw-style call throws it.
        var failure = Assert.IsType<ImanageFailure<WorkspaceInfo[]>>(await _rest.SearchWorkspacesAsync(token, _server, "SECRET", new Dictionary<string, string>(), 10, 0, default));
        Assert.Equal((403, "FORBIDDEN", false), (failure.HttpStatus, failure.ErrorCode, failure.IsConnectionFailure));
        var thrown = await Assert.ThrowsAsync<ImanageRestException>(() => _rest.CreateDocumentAsync(_server, Client, token, "SECRET", "SECRET!F1", "x.docx", "WORDX", "alice", [1], default));
        Assert.Equal(403, thrown.Status);

        // A token the server does not know is turned away as unauthorised.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _rest.AccountIdAsync(_server, Client, "not-a-token", default));

        // An access token near its end is renewed from the refresh token; once cleared, there is nothing to renew from.
        _work.AccessLifetime = TimeSpan.FromSeconds(30);
        string renewed = await tokens.RefreshFreshAsync(_server, Client, _ => true, default);
        Assert.NotEqual(token, renewed);
        Assert.NotEqual(renewed, await tokens.GetValidAccessTokenAsync(_server, Client, default));
        tokens.ClearTokenState(_server, Client);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => tokens.GetValidAccessTokenAsync(_server, Client, default));

        // A server not reached at all is a connection failure, not a refusal.
        var unreached = Assert.IsType<ImanageFailure<WorkspaceInfo[]>>(await _rest.SearchWorkspacesAsync(token, "http://127.0.0.1:1", "ACTIVE", new Dictionary<string, string>(), 10, 0, default));
        Assert.True(unreached.IsConnectionFailure);
    }
}
