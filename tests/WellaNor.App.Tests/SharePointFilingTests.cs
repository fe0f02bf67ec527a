/*
 * Tests SharePointDmsTarget filing to the user's OneDrive when no matter is chosen, and refusing
 * when OneDrive is not allowed. Drive is both the HTTP handler behind each GraphServiceClient it
 * hands out and the ISharePointService the target uses. Path lookups are therefore answered from
 * its Files set, and uploads add to that same set. ClientsAsked counts client requests, which lets
 * a test show that no client was ever requested.
 */
using System.Net;
using System.Text;
using Lornetec.Dms.SharePoint;
using Lornetec.HttpListener.Create.Services;
using Microsoft.Graph;

namespace WellaNor.App.Tests;

/// <summary>SharePointDmsTarget's filing to the lawyer's OneDrive, against a stand-in Graph drive.</summary>
public sealed class SharePointFilingTests
{
    /// <summary>One drive of files by path, answering Graph's root:/path: lookups, and taking uploads.</summary>
    private sealed class Drive : HttpMessageHandler, ISharePointService
    {
        /// <summary>
        /// Case-insensitive, so a lookup matches a file whatever the case of its path.
        /// </summary>
        public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Uploaded { get; } = [];
        public int ClientsAsked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            const string root = "/v1.0/drives/d1/root:/";
            var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath);
            // This is the path under the drive root with Graph's closing colon removed; for
            // example, …/root:/a/b.docx: becomes a/b.docx. Other paths give null.
            var file = path.StartsWith(root) ? path[root.Length..].TrimEnd(':') : null;
            // The drive lookup returns id d1, any versions request lists one version, and a known
            // file returns an item whose webUrl ends in its path. Anything else gets a 404.
            string? body = path switch
            {
                "/v1.0/me/drive" => """{"id":"d1"}""",
                _ when path.EndsWith("/versions") => """{"value":[{"id":"1.0"}]}""",
                _ when file is not null && Files.Contains(file) => $$"""{"id":"i1","webUrl":"https://firm-my.sharepoint.com/{{file}}"}""",
                _ => null,
            };
            return Task.FromResult(new HttpResponseMessage(body is null ? HttpStatusCode.NotFound : HttpStatusCode.OK)
            {
                Content = new StringContent(body ?? """{"error":{"code":"itemNotFound","message":"not found"}}""", Encoding.UTF8, "application/json"),
            });
        }

        public Task<GraphServiceClient?> GetGraphClient(bool promptedAllowed = false, bool readOnly = false, bool interactiveReauth = false)
        {
            ClientsAsked++;
            return Task.FromResult<GraphServiceClient?>(new GraphServiceClient(new HttpClient(this, disposeHandler: false)));
        }

        public Task<SharePointResult> UploadFile(string driveId, string itemId, string localPath, string path)
        {
            // The upload has to name the drive d1 for both the drive and the item.
            Assert.Equal((driveId, itemId), ("d1", "d1"));
            // The file is added to Files, so a later lookup of the same path finds it.
            Files.Add(path);
            Uploaded.Add(path);
            return Task.FromResult<SharePointResult>(new SharePointSuccess());
        }
    }

    [Fact]
    public async Task WithNoMatterASecondCopyGoesBesideTheFirstInOneDriveUnderTheNextFreeName()
    {
        var drive = new Drive();
        drive.Files.Add("WellaNor/Unfiled/Letter.docx");
        drive.Files.Add("WellaNor/Unfiled/Letter (2).docx");

        var filed = await new SharePointDmsTarget(drive).FileAsync(new DmsFiling { FileName = "Letter.docx", Docx = [1] }, default);

        // Letter.docx and Letter (2).docx already exist, so the next free name is Letter (3).docx.
        Assert.Equal("WellaNor/Unfiled/Letter (3).docx", Assert.Single(drive.Uploaded));
        Assert.Equal(("OneDrive, WellaNor/Unfiled", OneDriveFallback.NoMatter, "No matter was chosen.", 1),
            (filed.Label, filed.Fallback, filed.Notice, filed.Version));
        Assert.EndsWith("Letter (3).docx", filed.WebUrl);
    }

    [Fact]
    public async Task AFirmThatRefusesOneDriveRefusesBeforeAnySignIn()
    {
        var drive = new Drive();

        var refused = await Assert.ThrowsAsync<DmsTargetException>(() =>
            new SharePointDmsTarget(drive, oneDriveAllowed: () => false).FileAsync(new DmsFiling { FileName = "Letter.docx", Docx = [1] }, default));

        // The refusal's message and denied reason arrive before any Graph client is requested, so
        // ClientsAsked stays 0.
        Assert.Equal((OneDriveFallback.Refused(null), "denied", 0), (refused.Message, refused.Reason, drive.ClientsAsked));
        Assert.Empty(drive.Uploaded);
    }
}
