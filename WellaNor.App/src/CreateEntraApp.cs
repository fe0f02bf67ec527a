using Lornetec.Dms.SharePoint.Auth;
using Lornetec.Identity;
using System.Configuration;

namespace WellaNor.App;

/// <summary>The Entra application registrations Create signs in through.</summary>
internal static class CreateEntraApp
{
    // Used by alpha and dev builds.
    internal const string Alpha = "<alpha-entra-client-id>";

    // Used by every other release channel.
    internal const string Production = "<production-entra-client-id>";

    /// <summary>
    /// A null or unknown channel gets Production. Current reads ReleaseChannel again on every
    /// access.
    /// </summary>
    internal static string ClientId(string? releaseChannel) => releaseChannel switch
    { "alpha" or "dev" => Alpha, _ => Production, };

    /// <summary>The registration for the configured release channel.</summary>
    internal static string Current =>
        ClientId(ConfigurationManager.AppSettings["ReleaseChannel"]);

    /// <summary>The SharePoint identity profile, signing in with the client id
    /// of the current registration.</summary>
    internal static IdentityClientProfile Profile() => SharePointIdentityProfile.Create()
        with { ClientIdSource = () => Current };
}
