using System.Text;
using Lornetec.Dms.SharePoint.Graph;
using Lornetec.Identity;

namespace Lornetec.Dms.SharePoint.Resolution;

/// <summary>Turns a SharePoint or OneDrive address into the drive item Graph holds for it.</summary>
public sealed class GraphShareResolver(GraphClientFactory graph, IAuthCoordinator auth)
{
    /// <summary>
    ///     The id Graph's /shares takes for a sharing or item address: "u!" and the address in
    ///     unpadded base64url.
    /// </summary>
    public static string ToSharingToken(string url) =>
        "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(url)).TrimEnd('=').Replace('/', '_').Replace('+', '-');
}
