using Microsoft.Identity.Client;

namespace Lornetec.Identity;

/// <summary>
///     Which application registration signs in, on which cloud, and where its tokens are cached.
///     The sources are read each time the client is (re)built, so a changed setting is picked up.
/// </summary>
public sealed record IdentityClientProfile
{
    public required string DisplayName { get; init; }
    public required Func<string> ClientIdSource { get; init; }
    public Func<AzureCloudInstance> CloudInstanceSource { get; init; } = () => AzureCloudInstance.AzurePublic;

    /// <summary>A full authority (host and tenant); null signs in to any work or school tenant.</summary>
    public Func<string>? AuthorityOverrideSource { get; init; }

    /// <summary>The token cache's file name, under %LOCALAPPDATA%\Lornetec.</summary>
    public required string CacheFileName { get; init; }
}
