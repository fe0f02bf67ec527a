using Lornetec.Identity;

namespace Lornetec.Dms.SharePoint.Auth;

/// <summary>The identity profile SharePoint work signs in with; the product sets its own registration.</summary>
public static class SharePointIdentityProfile
{
    public static IdentityClientProfile Create() => new()
    {
        DisplayName = "SharePoint",
        ClientIdSource = () => throw new InvalidOperationException(
            "The SharePoint identity profile names no application registration."),
        CacheFileName = "lornetec_sharepoint_msal_cache.dat",
    };
}
