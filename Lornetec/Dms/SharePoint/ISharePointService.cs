using Microsoft.Graph;

namespace Lornetec.Dms.SharePoint;

/// <summary>Graph access to SharePoint and OneDrive for the signed-in account.</summary>
public interface ISharePointService
{
    /// <summary>
    ///     A Graph client, or null when nobody is signed in and no prompt may be shown.
    /// </summary>
    /// <param name="promptedAllowed">A sign-in window may be shown when no token comes silently.</param>
    /// <param name="readOnly">Reading is enough: only the read scopes are asked for.</param>
    /// <param name="interactiveReauth">A refused silent token may be renewed with a sign-in window.</param>
    Task<GraphServiceClient?> GetGraphClient(bool promptedAllowed = false, bool readOnly = false, bool interactiveReauth = false);

    /// <summary>Uploads a local file to <paramref name="path"/> under a folder item (the drive's root when the ids are equal), replacing a file of that name.</summary>
    Task<SharePointResult> UploadFile(string driveId, string itemId, string localPath, string path);
}
