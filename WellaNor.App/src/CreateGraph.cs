/*
 * Hands out Graph clients that share one pooled socket handler but each get their own handler
 * chain and token provider. ClientAsync first checks that a token can be had silently for the
 * scopes, then layers Kiota's default handlers, with a rate limiter first, over the shared
 * handler. Each request then asks Provider for a fresh token. Dispose frees the shared handler, so
 * this object must outlive every client it made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Lornetec.Dms.SharePoint.Auth;
using Lornetec.Dms.SharePoint.Graph;
using Lornetec.Identity;
using Lornetec.Utilities.NetStandard.Utilities;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Http.HttpClientLibrary;

namespace WellaNor.App
{
    /// <summary>
    /// Builds a Graph client on the M365 sign-in. The Graph host is the given base URL, or else the one settled by
    /// SharePointCloudConfig.ResolveGraphBaseUrl.
    /// </summary>
    internal sealed class CreateGraph : IGraphClients, IDisposable
    {
        private readonly SocketsHttpHandler _innerHandler;
        private readonly M365SignIn _signIn;
        private readonly string _graphBaseUrl;

        public CreateGraph(M365SignIn signIn, string graphBaseUrl = null)
        {
            // Connections are retired after two minutes, so a long-running process reconnects
            // rather than holding sockets open forever.
            _innerHandler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(2) };
            _signIn = signIn;
            _graphBaseUrl = graphBaseUrl;
        }

        public void Dispose() => _innerHandler.Dispose();

        public async Task<GraphServiceClient> ClientAsync(IReadOnlyList<string> scopes)
        {
            // A null token means no silent sign-in for these scopes, so the caller gets null
            // instead of a client whose every call would fail.
            if (await _signIn.TokenSilentAsync(scopes).ConfigureAwait(false) is null) return null;

            var handlers = KiotaClientFactory.CreateDefaultHandlers();
            // Index 0 makes the rate limiter the outermost link, so it sees each request before
            // retries, redirects and the rest.
            handlers.Insert(0, new RateLimitHandler());
            // Falls back to the bare pooled handler when chaining yields no first link.
            var httpClient = new HttpClient(KiotaClientFactory.ChainHandlersCollectionAndGetFirstLink(_innerHandler, handlers.ToArray()) ?? (HttpMessageHandler)_innerHandler,
                disposeHandler: false);                     // the pool is shared across clients, its handlers are per-client

            return new GraphServiceClient(httpClient, new BaseBearerTokenAuthenticationProvider(new Provider(_signIn, scopes)))
            {
                // An explicit base URL wins; otherwise the host is resolved anew for each client.
                RequestAdapter = { BaseUrl = _graphBaseUrl ?? SharePointCloudConfig.ResolveGraphBaseUrl() }
            };
        }

        /// <summary>Resolves a token per request.</summary>
        private sealed class Provider : IAccessTokenProvider
        {
            private M365SignIn _signIn;
            private IReadOnlyList<string> _scopes;
            private readonly AllowedHostsValidator _allowedHostsValidator;

            public Provider(M365SignIn signIn, IReadOnlyList<string> scopes)
            {
                _signIn = signIn;
                _scopes = scopes;
                _allowedHostsValidator = new AllowedHostsValidator();
            }

            public AllowedHostsValidator AllowedHostsValidator
            {
                get { return _allowedHostsValidator; }
            }

            public async Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, System.Threading.CancellationToken cancellationToken = default)
            {
                var token = await _signIn.TokenSilentAsync(_scopes).ConfigureAwait(false);
                // Throwing here fails the request instead of sending it without a bearer token.
                return token ?? throw new InvalidOperationException("Signed out of Microsoft 365 during a sync.");
            }
        }
    }
}
