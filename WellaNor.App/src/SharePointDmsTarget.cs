using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.Dms.SharePoint;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;

namespace WellaNor.App;

/// <summary>
/// A firm's own SharePoint (Microsoft 365): its matter folders as DMS folders (a folder picker
/// browses them), the profile's columns written onto the filed item, and OneDrive as the fallback
/// when no matter folder is on the record. Filing copies bytes and never overwrites; an earlier
/// copy gets a new version, anything else a name no file in the folder has yet.
/// </summary>
internal sealed class SharePointDmsTarget : IDmsTarget
{
    /// <summary>The personal-OneDrive folder that holds the files that have no matter.</summary>
    public const string OneDriveFolder = "WellaNor";

    private static readonly ILog log = LogManager.GetLogger(typeof(SharePointDmsTarget));

    private readonly ISharePointService sharePoint;

    /// <summary>What this is called at the head of a sentence: name it for the firm.</summary>
    private readonly string account;

    /// <summary>
    /// Whether a file with no matter may go to the lawyer's own OneDrive instead of a firm's
    /// folder; true by default.
    /// </summary>
    private readonly Func<bool> oneDriveAllowed;

    /// <summary>
    /// What this firm fixed for everyone, by column name, or null: written onto the filed item
    /// and shown to the lawyer.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, string>> profile;

    /// <summary>
    /// Any folder under the matter's folder this firm files into, as a relative path; null is
    /// the matter's folder itself.
    /// </summary>
    private readonly Func<string> subfolder;

    /// <param name="sharePoint">The signed-in, consented service the target files through.</param>
    /// <param name="connection">The firm's label for this target.</param>
    /// <param name="account">What this is called at the head of a sentence.</param>
    public SharePointDmsTarget(ISharePointService sharePoint, string? connection = null,
        string account = "Microsoft 365", Func<bool>? oneDriveAllowed = null,
        Func<IReadOnlyDictionary<string, string>?>? profile = null, Func<string?>? subfolder = null)
    {
        this.sharePoint = sharePoint;
        this.Connection = connection;
        this.account = account;
        // With no settings given, OneDrive is allowed, there are no profile values and there is no
        // subfolder.
        this.oneDriveAllowed = oneDriveAllowed ?? (() => true);
        this.profile = profile ?? (() => null);
        this.subfolder = subfolder ?? (() => null);
    }

    public string Id => "microsoft365";

    public string Label => "Microsoft 365";

    public string? Connection { get; }

    public bool Owns(string locator)
        => DmsLocation.Parse(locator)?.TargetId == this.Id;

    /// <summary>The address Word opens: the file's own web address behind Word's ofe protocol.</summary>
    public string? DesktopWordAddress(string locator)
    {
        var location = DmsLocation.Parse(locator);
        // Only https addresses outside /_layouts/ are handed to Word. Anything else gets no Word
        // address.
        return location is not null && location.TargetId == this.Id
               && Uri.TryCreate(location.Locator, UriKind.Absolute, out var item)
               && item.Scheme == Uri.UriSchemeHttps
               && !item.AbsolutePath.Contains("/_layouts/", StringComparison.OrdinalIgnoreCase)
            ? $"ms-word:ofe|u|{location.Locator}"
            : null;
    }

    /// <summary>
    /// Both addresses are unescaped and compared ignoring case, so "%20" and a space match.
    /// </summary>
    public bool IsOpenCopyOf(string locator, string address)
        => DmsLocation.Parse(locator) is { TargetId: var target, Locator: var itemAddress }
            && target == this.Id
            && string.Equals(Uri.UnescapeDataString(itemAddress), Uri.UnescapeDataString(address), StringComparison.OrdinalIgnoreCase);

    public bool VersionsInPlace => true;

    /// <summary>
    /// Whether a file with no matter may go to the lawyer's own OneDrive, or is refused.
    /// Read now, not captured, so a change is on the next file.
    /// </summary>
    public bool FilesWithoutMatter => this.oneDriveAllowed();

    public async Task<OpenDocId?> DocIdOfAsync(string address, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var itemUri) || itemUri.Scheme != Uri.UriSchemeHttps)
            return null;
        var graph = await sharePoint.GetGraphClient(interactiveReauth: false).ConfigureAwait(false);
        if (graph is null) throw new DmsTargetException($"Sign in to {this.account} to stamp this document's DocID: choose Sign in from the WellaNor tray icon, then try again.", needsSignIn: true);

        try
        {
        try
        {
            // The query and fragment are dropped, so the address of an open document resolves to
            // the item itself.
            var share = Lornetec.Dms.SharePoint.Resolution.GraphShareResolver.ToSharingToken(itemUri.GetLeftPart(UriPartial.Path));
            var resolved = await graph.Shares[share].DriveItem
                .GetAsync(cfg => cfg.QueryParameters.Select = ["id", "parentReference"], cancellationToken).ConfigureAwait(false);
            var drive = resolved?.ParentReference?.DriveId;
            var itemId = resolved?.Id;
            if (drive is null || itemId is null) return null;

            // SharePoint's versions are the id's history, so the current number is its count.
            var versions = await VersionCount(graph.Drives[drive].Items[itemId].Versions, cancellationToken).ConfigureAwait(false);
            // An item whose version history is empty still counts as version 1.
            var number = Math.Max(1, versions);
            var id = await StableItemId(graph, drive, itemId, cancellationToken).ConfigureAwait(false) ?? itemId;
            return new OpenDocId(new DocIdParts(id, number, $"{id} v{number}"));
        }
        catch (ODataError error) when (error.ResponseStatusCode is 403 or 404)
        {
            return null;
        }
        }
        finally
        {
            (graph as IDisposable)?.Dispose();
        }
    }

    public Task<FiledDocument> FileAsync(MatterRecord matter, DmsLocation? folder, string fileName, byte[] docx,
        CancellationToken cancellationToken)
        => this.FileAsync(new DmsFiling { Matter = matter, Folder = folder, FileName = fileName, Docx = docx }, cancellationToken);

    public async Task<FiledDocument> FileAsync(DmsFiling filing, CancellationToken cancellationToken)
    {
        var matter = filing.Matter;
        var fileName = filing.FileName;
        var docx = filing.Docx;
        string? previousItemId = null;
        // No matter is no folder on the record, and what to do about that is the IT's choice,
        // not the software's: OneDrive only when they allowed it.
        var pickedFolder = filing.Folder is { TargetId: var targetId } folder && targetId == this.Id ? folder.Locator : null;
        var folderAddress = pickedFolder ?? (matter?.Folder is { TargetId: var matterTargetId } matterFolder && matterTargetId == this.Id ? matterFolder.Locator : null);
        // The refusal comes before any Graph client is fetched, so a refused filing never needs
        // sign-in.
        if (string.IsNullOrEmpty(folderAddress) && !this.FilesWithoutMatter)
        {
            log.Info($"No matter folder and the firm refuses the lawyer's OneDrive ({OneDriveFallback.Reason(matter)}); refusing to file");
            throw new DmsTargetException(OneDriveFallback.Refused(matter), needsSignIn: false, reason: "denied");
        }
        var graph = await sharePoint.GetGraphClient(interactiveReauth: false).ConfigureAwait(false);
        try
        {
        if (graph is null)
        {
            log.Info("Not signed in to Microsoft 365; refusing to file");
            throw new DmsTargetException($"Sign in to {this.account} to file this document: choose Sign in from the WellaNor tray icon, then file again. The document is still open in Word.", needsSignIn: true);
        }

        var matterNumber = matter?.Number ?? "Unfiled";
        var safeName = SafeName(fileName);
        string? reason = null;
        string driveId;
        string itemId;
        string path;
        string label;
        if (!string.IsNullOrEmpty(folderAddress))
        {
            // The folder lives in the firm's SharePoint, so the document goes there.
            var position = await graph.Shares[Lornetec.Dms.SharePoint.Resolution.GraphShareResolver.ToSharingToken(folderAddress)].DriveItem
                .GetAsync(cfg => cfg.QueryParameters.Select = ["id", "name", "parentReference"], cancellationToken).ConfigureAwait(false);
            driveId = position?.ParentReference?.DriveId ?? throw new DmsTargetException(
                $"The SharePoint folder to file to could not be found ({folderAddress}). It may have been moved or removed: ask whoever keeps the matter list. The document is still open in Word.", needsSignIn: false, reason: "notFound");
            itemId = position.Id!;
            // Under the firm's subfolder, unless the filer picked a folder.
            var sub = pickedFolder == null ? SubfolderSegments(this.subfolder()) : [];
            path = string.Join('/', [.. sub, safeName]);
            label = pickedFolder != null
                ? $"SharePoint, {position.Name}"
                : string.Join(" / ", [$"SharePoint, {matterNumber}", .. sub]);
        }
        else
        {
            // A document with no matter, with the IT's say-so: into the lawyer's own
            // OneDrive, so their files are not scattered among everyone else's folders.
            var me = await graph.Me.Drive.GetAsync(cfg => cfg.QueryParameters.Select = ["id"], cancellationToken).ConfigureAwait(false);
            driveId = me?.Id ?? throw new DmsTargetException("Your OneDrive could not be found. Sign in again from the WellaNor tray icon.", needsSignIn: false);
            // This is not a folder id. Equal ids are the sign, read where the path is resolved,
            // that the path starts at the drive root.
            itemId = driveId;
            // Scattered documents rejoin here: one top folder, then a folder per matter number.
            path = $"{OneDriveFolder}/{SafeName(matterNumber)}/{safeName}";
            label = $"OneDrive, {OneDriveFolder}/{matterNumber}";
            reason = OneDriveFallback.Reason(matter);
            log.Info($"Filing to the lawyer's OneDrive, not a matter's folder: {reason}");
        }

        // An earlier copy of this document takes the upload as its next version; anything else
        // gets a name no file in the folder has yet, never an overwrite.
        var previous = filing.Previous;
        // Only a previous locator of this target is looked up. Anything else files as a new
        // document.
        var existing = previous is not null && this.Owns(previous)
            ? await Existing(graph, previous, cancellationToken).ConfigureAwait(false)
            : null;
        // When the earlier copy is found, its drive, folder and current name replace the target
        // worked out above, so the upload lands on that same item and becomes its next version.
        // The matter folder or OneDrive path chosen above is then not used, and no numbered name
        // is sought.
        if (existing is { } found)
        {
            driveId = found.DriveId;
            itemId = found.ParentId;
            path = found.Name;
            previousItemId = found.ItemId;
        }
        else
        {
            path = await Numbered(graph, driveId, itemId, path, cancellationToken).ConfigureAwait(false);
        }

        // Stamp the earlier copy's id and the next version number before the upload, so the
        // bytes already carry their DocID.
        var version = 0;
        var stamp = filing.Stamp;
        if (stamp is not null && previousItemId is not null)
        {
            var count = await VersionCount(graph.Drives[driveId].Items[previousItemId].Versions, cancellationToken).ConfigureAwait(false);
            // The next version is the current count plus one, with an empty history counted as 1.
            // Three versions stamp v4; none stamp v2.
            version = Math.Max(1, count) + 1;
            var item = await StableItemId(graph, driveId, previousItemId, cancellationToken).ConfigureAwait(false) ?? previousItemId;
            docx = stamp(new DocIdParts(item, version, $"{item} v{version}"));
        }

        // The upload takes a file path, so the bytes are staged under a unique temporary name. Two
        // filings at once never share a file.
        var stagedPath = Path.Combine(Path.GetTempPath(), $"wellanor-{Guid.NewGuid():N}.docx");
        try
        {
            await File.WriteAllBytesAsync(stagedPath, docx, cancellationToken).ConfigureAwait(false);
            var uploaded = await this.sharePoint.UploadFile(driveId, itemId, stagedPath, path).ConfigureAwait(false);
            if (!uploaded.Succeeded)
                throw GraphRefusal.For("Microsoft 365 did not take the file.", (uploaded as SharePointFailure)?.ErrorMessage);
        }
        finally
        {
            // The staged copy is removed whether the upload succeeded or threw.
            File.Delete(stagedPath);
        }

        // Verify the item it created (SharePoint may have renamed it to dodge a collision), and
        // read its WebDavUrl: a Word document's web address carries the authentication that opens
        // Word for editing, where the plain web address does not (see DesktopWordAddress).
        string[] select = ["id", "webUrl", "webDavUrl"];
        DriveItem? filedItem;
        // itemId equals driveId only in the OneDrive branch, where it marks the drive root. So the
        // path resolves from the root there, and from the folder item everywhere else.
        if (itemId == driveId)
            filedItem = await graph.Drives[driveId].Root.ItemWithPath(path).GetAsync(cfg => cfg.QueryParameters.Select = select, cancellationToken).ConfigureAwait(false);
        else
            filedItem = await graph.Drives[driveId].Items[itemId].ItemWithPath(path).GetAsync(cfg => cfg.QueryParameters.Select = select, cancellationToken).ConfigureAwait(false);
        // Without the filed item's id the version is taken as 1.
        var versions = filedItem?.Id is null
            ? 1
            : await VersionCount(graph.Drives[driveId].Items[filedItem.Id].Versions, cancellationToken).ConfigureAwait(false);
        // The upload has already succeeded at this point. The message warns that filing again
        // would leave a second copy.
        var webAddress = filedItem?.WebUrl ?? throw new DmsTargetException(
            $"Microsoft 365 took the file but did not say where it is. Look for {Path.GetFileName(path)} in the folder before filing again, which would save a second copy.", needsSignIn: false);
        // The plain web address stands in when no WebDAV address is returned.
        var webDav = filedItem.WebDavUrl ?? webAddress;
        // Profile columns are written only when filing into a matter folder, never on the OneDrive
        // fallback. They also need the filed item's id.
        var notice = reason == null && filedItem.Id is { } columnsItemId
            ? await this.WriteProfileColumns(graph, driveId, columnsItemId, filing, cancellationToken).ConfigureAwait(false)
            : null;
        var filedLocator = new DmsLocation($"{this.Id}", webDav).Qualified;
        var filed = new FiledDocument
        {
            Label = label,
            Version = Math.Max(1, versions),
            WebUrl = webAddress,
            Locator = filedLocator,
            ReopensInWord = this.DesktopWordAddress(filedLocator) is not null,
            Fallback = reason,
            Notice = reason == null ? notice : OneDriveFallback.Notice(matter),
            Stamped = version > 0 && Math.Max(1, versions) == version,
        };
        // The filed item's DocID, read back after the upload.
        var filedId = filedItem.Id;
        if (filedId != null)
        {
            // With no Document ID column value, the drive item's own id serves as the DocID.
            var stableId = await StableItemId(graph, driveId, filedId, cancellationToken).ConfigureAwait(false);
            var docId = stableId ?? filedId;
            filed.DocId = new DocIdParts(docId, Math.Max(1, versions), $"{docId} v{Math.Max(1, versions)}");
        }
        return filed;
        }
        finally
        {
            (graph as IDisposable)?.Dispose();
        }

    }

    /// <summary>The item's Document ID column (_dlc_DocId), or null when the library has none.</summary>
    private static async Task<string?> StableItemId(GraphServiceClient graph, string driveId, string itemId, CancellationToken cancellationToken)
    {
        try
        {
            var fields = await graph.Drives[driveId].Items[itemId].ListItem
                .GetAsync(cfg => cfg.QueryParameters.Expand = ["fields($select=_dlc_DocId)"], cancellationToken).ConfigureAwait(false);
            if (fields?.Fields?.AdditionalData.TryGetValue("_dlc_DocId", out var id) == true)
            {
                var title = id?.ToString();
                if (!string.IsNullOrEmpty(title))
                    return title;
            }
            return null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The DocID column is what a DMS-routed file carries: anything else simply has none.
            log.Debug($"No Document ID for the filed item: {error.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// Writes the firm's fixed profile values onto the filed item's library columns; the notice
    /// for the lawyer when they could not be set, else null.
    /// </summary>
    private async Task<string?> WriteProfileColumns(GraphServiceClient graph, string driveId, string itemId, DmsFiling filing,
        CancellationToken cancellationToken)
    {
        var fixedValues = this.profile();
        if (fixedValues is null || fixedValues.Count <= 0)
            return null;
        var columns = ProfileValues.Of(fixedValues, filing.Profile.Answers, null);
        if (columns is null || columns.Count <= 0)
            return null;

        try
        {
            // The drive item's listItem/fields request is built from the adapter's base URL. Both
            // ids are escaped because they go into the URL path.
            var fields = new Microsoft.Graph.Sites.Item.Lists.Item.Items.Item.Fields.FieldsRequestBuilder(
                $"{graph.RequestAdapter.BaseUrl}/drives/{Uri.EscapeDataString(driveId)}/items/{Uri.EscapeDataString(itemId)}/listItem/fields",
                graph.RequestAdapter);
            await fields.PatchAsync(
                new FieldValueSet { AdditionalData = columns.ToDictionary(pair => pair.Key, pair => (object)pair.Value) },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            log.Warn($"Filed, but the library's columns ({string.Join(", ", columns.Keys)}) were not set.", error);
            return $"Filed, but its library columns ({string.Join(", ", columns.Keys)}) were not set: the library may not have them, or you may not edit them. Set them in SharePoint, and ask whoever looks after WellaNor to check the firm's profile.";
        }
    }

    /// <summary>
    /// Where the earlier filed copy is: its drive, its folder, its name and its own id; null when
    /// it is gone or Microsoft 365 did not say.
    /// </summary>
    private static async Task<(string DriveId, string ParentId, string Name, string ItemId)?> Existing(GraphServiceClient graph,
        string previous, CancellationToken cancellationToken)
    {
        var address = DmsLocation.Parse(previous)?.Locator ?? previous;
        try
        {
            var file = await graph.Shares[Lornetec.Dms.SharePoint.Resolution.GraphShareResolver.ToSharingToken(address)].DriveItem
                .GetAsync(cfg => cfg.QueryParameters.Select = ["id", "name", "parentReference"], cancellationToken).ConfigureAwait(false);
            // All four values must be present. Anything less counts as no earlier copy, and the
            // document files as new under a numbered name.
            return file is { Id: { } id, Name: { } name, ParentReference: { DriveId: { } driveId, Id: { } parentId } }
                ? (driveId, parentId, name, id)
                : null;
        }
        catch (ODataError error) when (error.ResponseStatusCode == 404)
        {
            log.Info("The earlier filed copy is gone; filing this as a new document");
            return null;
        }
        catch (ODataError error)
        {
            // Any other error aborts filing. Without an answer there is no telling whether this
            // upload should be a version or a new copy.
            const string message = "Microsoft 365 could not say whether this document's earlier copy is still there, so it was not filed.";
            throw GraphRefusal.For(message, $"{error.ResponseStatusCode} {error.Error?.Code} {error.Message}");
        }
    }

    /// <summary>The path itself when nothing is there yet, else the first free "name (n).ext" beside it.</summary>
    private static async Task<string> Numbered(GraphServiceClient graph, string driveId, string parentId, string path,
        CancellationToken cancellationToken)
    {
        const int mostCopies = 500;
        // The folder part keeps its trailing slash. For "Sub/Letter.docx" that gives folder
        // "Sub/", stem "Letter", extension ".docx" and a second candidate "Sub/Letter (2).docx". A
        // name without an extension has an empty extension.
        var folder = path.Contains('/', StringComparison.Ordinal) ? path.Substring(0, path.LastIndexOf('/') + 1) : string.Empty;
        var name = path.Substring(folder.Length);
        var stem = name.Substring(0, name.Length - Path.GetExtension(name).Length);
        var extension = name.Substring(stem.Length);
        // The first try is the bare path, so numbering starts at (2). Any answer means the name is
        // taken, a 404 means it is free, and any other error stops filing.
        for (var copy = 1; copy <= mostCopies; copy++)
        {
            var candidate = copy == 1 ? path : $"{folder}{stem} ({copy}){extension}";
            try
            {
                // The same root marker as in FileAsync. A parent equal to the drive id means the
                // path is relative to the drive root.
                if (parentId == driveId)
                    await graph.Drives[driveId].Root.ItemWithPath(candidate)
                        .GetAsync(cfg => cfg.QueryParameters.Select = ["id"], cancellationToken).ConfigureAwait(false);
                else
                    await graph.Drives[driveId].Items[parentId].ItemWithPath(candidate)
                        .GetAsync(cfg => cfg.QueryParameters.Select = ["id"], cancellationToken).ConfigureAwait(false);
            }
            catch (ODataError error) when (error.ResponseStatusCode == 404)
            {
                return candidate;
            }
        }
        // All 500 candidates, the bare name and (2) to (500), are taken.
        throw new DmsTargetException($"The folder already holds {mostCopies} documents called {name}. Rename some, then file again.", needsSignIn: false);
    }

    /// <summary>The bytes of an earlier filed copy.</summary>
    public async Task<byte[]> ReadAsync(string locator, CancellationToken cancellationToken)
    {
        var address = DmsLocation.Parse(locator)?.Locator ?? locator;
        var graph = await sharePoint.GetGraphClient(interactiveReauth: false).ConfigureAwait(false);
        if (graph is null)
            throw new DmsTargetException($"Sign in to {this.account} from the WellaNor tray icon to open the earlier document.", needsSignIn: true);
        try
        {
            try
            {
                var content = await graph.Shares[Lornetec.Dms.SharePoint.Resolution.GraphShareResolver.ToSharingToken(address)].DriveItem.Content
                    .GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false)
                    ?? throw new DmsTargetException("Microsoft 365 returned nothing for the earlier document.", needsSignIn: false);
                await using (content)
                {
                    try
                    {
                        // The earlier document is read into memory up to 256 MiB (268,435,456
                        // bytes).
                        using var buffered = await SizeLimits.BufferAsync(content, 256L * 1024 * 1024, "The earlier document", cancellationToken).ConfigureAwait(false);
                        return buffered.ToArray();
                    }
                    catch (IOException error)
                    {
                        // An IOException while buffering reaches the lawyer with its own message.
                        throw new DmsTargetException(error.Message, needsSignIn: false);
                    }
                }
            }
            catch (ODataError error)
            {
                throw new DmsTargetException($"The earlier document could not be opened from Microsoft 365: {error.Message}", needsSignIn: false);
            }
        }
        finally
        {
            (graph as IDisposable)?.Dispose();
        }
    }

    /// <summary>The firm's fixed profile values as the lawyer sees them for this filing.</summary>
    public Task<IReadOnlyList<ProfileShown>> ProfileShownAsync(DmsFiling filing, CancellationToken cancellationToken)
    {
        var fixedValues = this.profile();
        if (fixedValues is null || fixedValues.Count <= 0)
            return Task.FromResult<IReadOnlyList<ProfileShown>>([]);
        return Task.FromResult<IReadOnlyList<ProfileShown>>(
        [
            .. ProfileValues.Of(fixedValues, filing.Profile.Answers, null)
                .Select(column => new ProfileShown(column.Key, column.Value,
                    ProfileValues.IsFirmConstant(fixedValues[column.Key]), column.Key, false, null)),
        ]);
    }

    /// <summary>Removes a filed copy from Microsoft 365.</summary>
    public async Task DeleteAsync(string locator, CancellationToken cancellationToken)
    {
        var address = DmsLocation.Parse(locator)?.Locator ?? locator;
        var graph = await sharePoint.GetGraphClient(interactiveReauth: false).ConfigureAwait(false);
        if (graph is null)
            throw new DmsTargetException($"Sign in to {this.account} from the WellaNor tray icon to remove it.", needsSignIn: true);
        try
        {
            try
            {
                var file = await graph.Shares[Lornetec.Dms.SharePoint.Resolution.GraphShareResolver.ToSharingToken(address)].DriveItem
                    .GetAsync(cfg => cfg.QueryParameters.Select = ["id", "parentReference"], cancellationToken).ConfigureAwait(false);
                if (file?.Id is not { } fileId || file.ParentReference?.DriveId is not { } driveId)
                    throw new DmsTargetException("Microsoft 365 did not say which file that is, so nothing was removed.", needsSignIn: false);
                await graph.Drives[driveId].Items[fileId].DeleteAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (ODataError error)
            {
                // Graph's status becomes the reason the caller sees: 403 denied, 404 notFound,
                // anything else other.
                var reason = error.ResponseStatusCode switch
                {
                    403 => "denied",
                    404 => "notFound",
                    _ => "other",
                };
                throw new DmsTargetException($"Microsoft 365 did not remove it: {error.Message}", needsSignIn: false, reason: reason);
            }
        }
        finally
        {
            (graph as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Whether a filed copy is still there: true when it answers, false when Microsoft 365 says
    /// it is not found, null when it could not be reached or said something else.
    /// </summary>
    public async Task<bool?> ExistsAsync(string locator, CancellationToken cancellationToken)
    {
        var address = DmsLocation.Parse(locator)?.Locator ?? locator;
        try
        {
            // Getting the client is inside the try, so a failure there also gives null, not false.
            var graph = await sharePoint.GetGraphClient(interactiveReauth: false).ConfigureAwait(false);
            try
            {
                // No Microsoft 365 connection at all is filing's state, not this copy's.
                if (graph is null)
                    return null;
                await graph.Shares[Lornetec.Dms.SharePoint.Resolution.GraphShareResolver.ToSharingToken(address)].DriveItem
                    .GetAsync(cfg => cfg.QueryParameters.Select = ["id"], cancellationToken).ConfigureAwait(false);
                return true;
            }
            finally
            {
                (graph as IDisposable)?.Dispose();
            }
        }
        catch (ODataError error) when (error.ResponseStatusCode == 404)
        {
            // Only a 404 says the copy is gone.
            return false;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            log.Info($"Could not tell whether a filed copy is still in Microsoft 365 ({error.GetType().Name}); it stays listed");
            return null;
        }
    }

    /// <summary>A filed item's number of versions, counted page by page.</summary>
    private static async Task<int> VersionCount(Microsoft.Graph.Drives.Item.Items.Item.Versions.VersionsRequestBuilder versions, CancellationToken cancellationToken)
    {
        var counted = 0;
        await GraphPages.EachAsync<DriveItemVersionCollectionResponse>(
            token => versions.GetAsync(cfg => cfg.QueryParameters.Select = ["id"], token),
            (next, token) => versions.WithUrl(next).GetAsync(cancellationToken: token),
            page => page.OdataNextLink,
            page =>
            {
                var count = page.Value?.Count ?? 0;
                counted += count;
                return count;
            },
            50000,
            "a filed document's versions",
            new GraphThrottle(null),
            cancellationToken).ConfigureAwait(false);
        return counted;
    }

    public bool ListsFolders => true;

    /// <summary>
    /// The folders a lawyer may file into inside the matter's folder: the trail down to the
    /// folder being looked at (the firm's subfolder when none is given), and its child folders.
    /// </summary>
    public async Task<FolderListing> ListFoldersAsync(MatterRecord matter, string under, CancellationToken cancellationToken)
    {
        var home = matter?.Folder;
        if (home is null || home.TargetId != this.Id)
            throw new DmsTargetException($"Matter {matter?.Number} has no SharePoint folder to choose a folder in, so it files as your firm set.", needsSignIn: false, reason: "notFound");
        var root = home.Locator.TrimEnd('/');
        var graph = await sharePoint.GetGraphClient(interactiveReauth: false).ConfigureAwait(false);
        if (graph is null)
            throw new DmsTargetException($"Sign in to {this.account} to choose a folder: choose Sign in from the WellaNor tray icon.", needsSignIn: true);
        try
        {
            var matterFolder = await graph.Shares[Lornetec.Dms.SharePoint.Resolution.GraphShareResolver.ToSharingToken(root)].DriveItem
                .GetAsync(cfg => cfg.QueryParameters.Select = ["id", "parentReference"], cancellationToken).ConfigureAwait(false);
            var driveId = matterFolder?.ParentReference?.DriveId
                ?? throw new DmsTargetException($"The matter's SharePoint folder could not be found: {root}", needsSignIn: false, reason: "notFound");
            var items = graph.Drives[driveId].Items[matterFolder.Id];
            // The escaped path segments below the matter's folder.
            var trail = new List<string>();
            // With no folder given, the firm's subfolder is walked segment by segment, stopping at
            // the first one that does not exist. For "Correspondence/Out" with only Correspondence
            // present, the view opens at Correspondence.
            if (under is null)
            {
                foreach (var segment in SubfolderSegments(this.subfolder()))
                {
                    // FolderIdAt takes unescaped segments, so the trail is unescaped before the
                    // next segment is added.
                    if (await FolderIdAt(items, [.. trail.Select(Uri.UnescapeDataString), segment], cancellationToken).ConfigureAwait(false) is null)
                        break;
                    trail.Add(Uri.EscapeDataString(segment));
                }
            }
            else
            {
                var picked = DmsLocation.Parse(under);
                var wanted = Uri.UnescapeDataString((picked is not null && picked.TargetId == this.Id ? picked.Locator : under).TrimEnd('/'));
                var matterPath = Uri.UnescapeDataString(root);
                // Both sides are compared unescaped and ignoring case, so escaped and plain forms
                // of one address match. The "/" suffix keeps a sibling such as ".../Matter12" from
                // passing as inside ".../Matter1".
                if (!wanted.Equals(matterPath, StringComparison.OrdinalIgnoreCase)
                    && !wanted.StartsWith($"{matterPath}/", StringComparison.OrdinalIgnoreCase))
                    throw new DmsTargetException($"Choose a folder inside matter {matter.Number}'s folder.", needsSignIn: false, reason: "denied");
                // The rest of the path below the matter folder becomes trail segments, escaped
                // again to match the rule that the trail holds escaped segments.
                trail.AddRange(wanted.Substring(matterPath.Length).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
            }

            var currentId = trail.Count == 0
                ? matterFolder.Id
                : await FolderIdAt(items, [.. trail.Select(Uri.UnescapeDataString)], cancellationToken).ConfigureAwait(false)
                  ?? throw new DmsTargetException("That folder is no longer in the matter's folder.", needsSignIn: false, reason: "notFound");
            var children = await graph.Drives[driveId].Items[currentId].Children.GetAsync(cfg =>
            {
                cfg.QueryParameters.Select = ["name", "webUrl", "folder"];
                // Only one page of up to 500 children is requested.
                cfg.QueryParameters.Top = 500;
            }, cancellationToken).ConfigureAwait(false);

            // The first crumb is the matter's folder, named by matter number. Each later crumb's
            // address is the root plus the escaped trail down to that depth.
            var breadcrumb = new List<ChosenFolder> { new(new DmsLocation(this.Id, root).Qualified, matter.Number) };
            for (var depth = 1; depth <= trail.Count; depth++)
            {
                breadcrumb.Add(new ChosenFolder(
                    new DmsLocation(this.Id, $"{root}/{string.Join('/', trail.Take(depth))}").Qualified,
                    Uri.UnescapeDataString(trail[depth - 1])));
            }
            return new FolderListing(breadcrumb,
            [
                .. (children?.Value ?? new List<DriveItem>())
                    .Where(child => child.Folder is not null && child.WebUrl is not null)
                    .OrderBy(child => child.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(this.ToChosenFolder),
            ]);
        }
        finally
        {
            (graph as IDisposable)?.Dispose();
        }
    }

    /// <summary>The id of the folder at the path below the given item, or null when there is no folder there.</summary>
    private static async Task<string?> FolderIdAt(Microsoft.Graph.Drives.Item.Items.Item.DriveItemItemRequestBuilder items,
        IReadOnlyList<string> path, CancellationToken cancellationToken)
    {
        try
        {
            var item = await items.ItemWithPath(string.Join('/', path))
                .GetAsync(cfg => cfg.QueryParameters.Select = ["id", "folder"], cancellationToken).ConfigureAwait(false);
            return item?.Folder is null ? null : item.Id;
        }
        catch (ODataError error) when (error.ResponseStatusCode == 404)
        {
            return null;
        }
    }

    private static string SafeName(string name) => SharePointNames.Safe(name);

    /// <summary>A relative folder path as safe path segments; none for an empty path.</summary>
    private static string[] SubfolderSegments(string? subfolder)
        => (subfolder ?? string.Empty)
            .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(SafeName)
            .ToArray();

    private ChosenFolder ToChosenFolder(DriveItem item)
        => new(new DmsLocation(this.Id, item.WebUrl).Qualified, item.Name ?? string.Empty);
}
