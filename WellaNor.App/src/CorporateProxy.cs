using System.Net;
using System.Net.Http;

namespace WellaNor.App;

/// <summary>
///   Lets proxies that require Windows authentication see the signed-in user.
/// </summary>
internal static class CorporateProxy
{
    public static void SignInAsUser()
    {
        // Process-wide: every HttpClient that goes through the default proxy sends the Windows
        // user's credentials to it.
        HttpClient.DefaultProxy.Credentials = CredentialCache.DefaultCredentials;
    }
}
