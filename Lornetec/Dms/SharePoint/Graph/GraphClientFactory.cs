using Lornetec.Identity;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Http.HttpClientLibrary;
using Lornetec.Utilities.NetStandard.Utilities;

namespace Lornetec.Dms.SharePoint.Graph;

/// <summary>Graph clients on one sign-in and one Graph host, sharing a connection pool.</summary>
public sealed class GraphClientFactory(IAuthCoordinator auth, string graphBaseUrl)
{
    private readonly HttpMessageHandler pool = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(2) };

    /// <summary>
    ///     A client whose requests carry a token for the scopes, or null when no token comes (no
    ///     account, or a prompt the context does not allow).
    /// </summary>
    public async Task<GraphServiceClient?> CreateAsync(
        IReadOnlyCollection<string> scopes, IdentityAuthContext context, CancellationToken cancellationToken)
    {
        var first = await auth.AcquireAsync(scopes, context, cancellationToken).ConfigureAwait(false);
        if (first.ValueOrDefault is null) return null;

        var handlers = KiotaClientFactory.CreateDefaultHandlers();
        handlers.Insert(0, new RateLimitHandler());
        var http = new HttpClient(KiotaClientFactory.ChainHandlersCollectionAndGetFirstLink(pool, handlers.ToArray()) ?? pool,
            disposeHandler: false);
        return new GraphServiceClient(http, new BaseBearerTokenAuthenticationProvider(new Tokens(auth, scopes)))
        {
            RequestAdapter = { BaseUrl = graphBaseUrl },
        };
    }

    /// <summary>A token for each request, silently, so refreshed tokens are used.</summary>
    private sealed class Tokens(IAuthCoordinator auth, IReadOnlyCollection<string> scopes) : IAccessTokenProvider
    {
        public AllowedHostsValidator AllowedHostsValidator { get; } = new();

        public async Task<string> GetAuthorizationTokenAsync(Uri uri,
            Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            var token = await auth.AcquireAsync(scopes, new IdentityAuthContext(), cancellationToken).ConfigureAwait(false);
            return token.ValueOrDefault?.AccessToken
                   ?? throw new InvalidOperationException("Signed out of Microsoft 365 while a request was under way.");
        }
    }
}
