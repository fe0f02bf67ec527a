using Microsoft.Graph;

namespace WellaNor.App;

/// <summary>Graph clients on the Microsoft 365 sign-in.</summary>
internal interface IGraphClients
{
    /// <summary>A client for these scopes, or null when no token for them comes silently.</summary>
    Task<GraphServiceClient?> ClientAsync(IReadOnlyList<string> scopes);
}
