/*
 * Gives Graph access to SharePoint on one sign-in. GetGraphClient picks the scopes and whether a
 * sign-in window may appear, and the shared client factory turns them into a client or null.
 * UploadFile asks for a client without any window, opens an upload session at a path under a
 * folder, and streams the local file in slices. It turns the result, or a refused, I/O or HTTP
 * error, into a success or a failure.
 */
using log4net;
using Lornetec.Dms.SharePoint.Auth;
using Lornetec.Dms.SharePoint.Graph;
using Lornetec.Dms.SharePoint.Resolution;
using Lornetec.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using GraphClientFactory = Lornetec.Dms.SharePoint.Graph.GraphClientFactory;

namespace Lornetec.Dms.SharePoint;

/// <summary>SharePoint through Microsoft Graph on one sign-in.</summary>
public sealed class SharePointService(IAuthCoordinator auth, FileResolver resolver, GraphClientFactory graph) : ISharePointService
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(SharePointService));

    /// <summary>Upload slices: a multiple of 320 KiB, as Graph asks.</summary>
    private const int SliceBytes = 320 * 1024 * 16;

    public async Task<GraphServiceClient?> GetGraphClient(bool promptedAllowed = false, bool readOnly = false, bool interactiveReauth = false)
    {
        var scopes = readOnly ? SharePointScopes.ReadOnly : SharePointScopes.Default;
        // A window is allowed either for a prompt or for renewing a refused token, but only
        // promptedAllowed marks the sign-in as the user's own.
        var interactive = promptedAllowed || interactiveReauth;
        return await graph.CreateAsync(scopes,
            new IdentityAuthContext { AllowInteractive = interactive, UserInitiated = promptedAllowed },
            CancellationToken.None).ConfigureAwait(false);
    }

    public async Task<SharePointResult> UploadFile(string driveId, string itemId, string localPath, string path)
    {
        // With the defaults, no window is shown and the read-write scopes are asked for, so
        // without a cached account the upload fails at once.
        var client = await GetGraphClient().ConfigureAwait(false);
        if (client is null) return new SharePointFailure("Nobody is signed in to Microsoft 365.");
        try
        {
            // Equal ids mean the path starts at the drive's root.
            var folder = itemId == driveId ? "root" : itemId;
            // The conflict behaviour "replace" overwrites a file already at the path.
            var session = await client.Drives[driveId].Items[folder].ItemWithPath(path).CreateUploadSession
                .PostAsync(new CreateUploadSessionPostRequestBody
                {
                    Item = new DriveItemUploadableProperties
                    {
                        AdditionalData = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "replace" },
                    },
                }).ConfigureAwait(false);
            if (session is null) return new SharePointFailure("Microsoft 365 did not open an upload.");

            await using var stream = File.OpenRead(localPath);
            // Slices are 5 MiB (16 × 320 KiB) and go through the client's request adapter.
            var upload = new LargeFileUploadTask<DriveItem>(session, stream, SliceBytes, client.RequestAdapter);
            var result = await upload.UploadAsync().ConfigureAwait(false);
            return result.UploadSucceeded
                ? new SharePointSuccess()
                : new SharePointFailure("The upload did not finish.");
        }
        catch (ODataError refused)
        {
            Log.Warn($"Upload of {path} refused: {refused.Error?.Code} {refused.Error?.Message}");
            // The failure holds the status, Graph's error code, and Graph's message, or the
            // exception's own message when Graph gave none.
            return new SharePointFailure($"{refused.ResponseStatusCode} {refused.Error?.Code} {refused.Error?.Message ?? refused.Message}");
        }
        catch (Exception failed) when (failed is IOException or HttpRequestException or ServiceException)
        {
            // Other exception types are not caught and reach the caller.
            Log.Warn($"Upload of {path} failed: {failed.Message}");
            return new SharePointFailure(failed.Message);
        }
    }
}
