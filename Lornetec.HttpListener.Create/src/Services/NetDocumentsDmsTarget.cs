using System.Globalization;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A reply from a save to NetDocuments through ndOffice: the document's ID, which version NetDocuments saved when it says so, and
/// its address when the filing gives one.
/// </summary>
public sealed record NetDocumentsSaved(string DocumentId, int? Version = null, string WebUrl = null);

/// <summary>
/// <c>ndOffice</c> is not installed on this computer: NetDocuments is filed to by talking to that desktop app, so without it Create
/// cannot save to NetDocuments at all.
/// </summary>
public sealed class NetDocumentsMissingException : Exception
{
    /// <summary>
    /// A new instance.
    /// </summary>
    public NetDocumentsMissingException()
        : base("ndOffice is not installed.") {}
}

/// <summary>
/// <c>ndOffice</c> answered, but it holds no signed-in NetDocuments session: the person has not signed in to NetDocuments through it.
/// </summary>
public sealed class NetDocumentsSignedOutException : Exception
{
    /// <summary>
    /// A new instance.
    /// </summary>
    public NetDocumentsSignedOutException()
        : base("Not signed in to NetDocuments.") {}
}

/// <summary>
/// <c>ndOffice</c> and NetDocuments took the request but not the document.
/// </summary>
public sealed class NetDocumentsRefusedException : Exception
{
    /// <summary>
    /// A new instance.
    /// </summary>
    /// <param name="message">What the person is shown, in full sentences.</param>
    /// <param name="reason">The reason it is filed under; <c>other</c> by default.</param>
    public NetDocumentsRefusedException(string message, string reason = "other")
        : base(message) =>
        this.Reason = reason;

    /// <summary>
    /// Which reason this is, for diagnostics.
    /// </summary>
    public string Reason { get; }
}

/// <summary>
/// NetDocuments, filed to through <c>ndOffice</c>, the desktop app that authenticates with the person's own NetDocuments account.
/// </summary>
/// <param name="work">The document work, which the composition root wires to ndOffice.</param>
/// <param name="connection">The person's NetDocuments account, as Settings shows it.</param>
/// <param name="label">How to name NetDocuments to a person: "NetDocuments" or the firm's own name for it, as Create knows it.</param>
public sealed partial class NetDocumentsDmsTarget(INetDocumentsWork work, string connection, string label) : Extensibility.IDmsTarget
{
    /// <summary>
    /// The largest earlier document Create reads, in megabytes.
    /// </summary>
    private const long ReadingLimitMb = 256;

    /// <inheritdoc/>
    public string Id => "netdocuments";

    /// <inheritdoc/>
    public string Label { get; } = label;

    /// <inheritdoc/>
    public string Connection { get; } = connection;

    /// <inheritdoc/>
    public bool Owns(string locator) => DocumentIdOf(locator) is not null;

    /// <summary>
    /// Files the document over ndOffice and reads back the document ID NetDocuments chose.
    /// </summary>
    public Task<FiledDocument> FileAsync(Sources.MatterRecord matter, Extensibility.DmsLocation folder, string fileName, byte[] docx, CancellationToken cancellationToken) =>
        this.FileAsync(new DmsFiling { Matter = matter, Folder = folder, FileName = fileName, Docx = docx }, cancellationToken);

    /// <summary>
    /// Saves the answered document as a new NetDocuments document through ndOffice, into the folder <see cref="SeedAsync"/> picks.
    /// A filing that follows an earlier NetDocuments document is still saved as a new document, and its label says so.
    /// </summary>
    /// <param name="filing">Which matter the document is filed under, where, and the plain file name it comes out with.</param>
    /// <param name="cancellationToken">Signalled if the person cancels.</param>
    /// <returns>Where the document now lives.</returns>
    public async Task<FiledDocument> FileAsync(DmsFiling filing, CancellationToken cancellationToken)
    {
        // The earlier document's NetDocuments ID, or null when there is no earlier filing or it
        // was filed to another target. It both steers the folder choice and changes the label.
        string earlier = filing.Previous is null ? null : DocumentIdOf(filing.Previous);
        try
        {
            // The folder lookup sits inside the try so that a missing ndOffice or a signed-out
            // session met while looking up the earlier document's folder gets the same plain
            // message as one met while saving. The folder may be null.
            string folder = await this.SeedAsync(filing, earlier, cancellationToken).ConfigureAwait(false);
            NetDocumentsSaved saved = await work.SaveAsync(filing.FileName, filing.Docx, folder, cancellationToken).ConfigureAwait(false);

            string id = saved.DocumentId;
            // Without an ID the filing has no locator to reopen it by. DmsTargetException is not
            // one of the exceptions caught below, so it reaches the caller unchanged.
            if (string.IsNullOrEmpty(id))
            {
                throw new DmsTargetException(
                    $"{this.Label} saved the document but did not say which document it is, so Create cannot open it again to update its answers " +
                    "or to start a document from it. Find it in NetDocuments as " + Filing.StemOf(filing.FileName) + "; " +
                    "do not file it again from Create, which would save a second copy. The document is still open in Word.",
                    false, "noDocumentId");
            }

            // Falls back to the file name's stem when there is no matter or the matter has no
            // number.
            string matter = filing.Matter?.Number ?? Filing.StemOf(filing.FileName);
            // When NetDocuments names no version, the filing counts as version 1, so the ID text
            // reads, for example, "ABCD-1234-EF56 v1".
            return new FiledDocument
            {
                Label = earlier is null
                    ? $"{this.Label}, {matter}"
                    : $"{this.Label}, {matter}, as a new document: Create does not add NetDocuments versions yet",
                Version = saved.Version ?? 1,
                WebUrl = saved.WebUrl,
                Locator = new Extensibility.DmsLocation(this.Id, id).Qualified,
                DocId = new DocIdParts(id, saved.Version ?? 1, $"{id} v{saved.Version ?? 1}"),
            };
        }
        catch (NetDocumentsMissingException)
        {
            throw this.Missing("file this document");
        }
        catch (NetDocumentsSignedOutException)
        {
            throw new DmsTargetException(
                $"Sign in to {this.Label} to file this document: open Lornetec Create's Settings, choose Sign in beside {this.Label} under Connections, then file again. The document is still open in Word.",
                false, "signedOut");
        }
        catch (NetDocumentsRefusedException e)
        {
            // The refusal's reason is carried over so diagnostics still tell refusals apart.
            throw new DmsTargetException($"{this.Label} did not take the document: {e.Message}", false, e.Reason);
        }
    }

    /// <summary>
    /// The NetDocuments folder a filing lands in: the filing's own folder when it is a NetDocuments one, else where the earlier
    /// document was filed, else the matter's NetDocuments folder, else none.
    /// </summary>
    private async Task<string> SeedAsync(DmsFiling filing, string earlier, CancellationToken cancellationToken)
    {
        Extensibility.DmsLocation chosen = filing.Folder;
        // A folder chosen under another target is ignored rather than passed to ndOffice.
        if (chosen is not null && chosen.TargetId == "netdocuments") return chosen.Locator;

        if (earlier is not null)
        {
            // Asks ndOffice where the earlier document lives. A null answer falls through to the
            // matter's folder.
            string earlierIn = await work.LocationOfAsync(earlier, cancellationToken).ConfigureAwait(false);
            if (earlierIn is not null) return earlierIn;
        }

        Extensibility.DmsLocation where = filing.Matter?.Folder;
        // Null means no folder was found.
        return where is not null && where.TargetId == "netdocuments" ? where.Locator : null;
    }

    /// <inheritdoc/>
    public Task<OpenDocId> DocIdOfAsync(string address, CancellationToken cancellationToken)
    {
        Match echoed = EchoName().Match(Path.GetFileName(address.Replace('/', '\\')));
        // A web address never yields an ID, even when its last segment looks like a NetDocuments
        // file name.
        if (address.StartsWith("http", StringComparison.OrdinalIgnoreCase) || !echoed.Success)
        {
            return Task.FromResult<OpenDocId>(null);
        }

        string id = echoed.Groups["id"].Value;
        // With no version in the name it is version 1. For example, "Lease ABCD-1234-EF56
        // v.3.1.docx" gives ID ABCD-1234-EF56 and version 3; the ".1" is matched but not used.
        int version = echoed.Groups["version"].Success ? int.Parse(echoed.Groups["version"].Value, CultureInfo.InvariantCulture) : 1;
        return Task.FromResult(new OpenDocId(new DocIdParts(id, version, $"{id} v{version}"), null));
    }

    /// <summary>
    /// A file name that carries a NetDocuments document ID after a space, with an optional version such as <c>v.3</c>, before its
    /// extension.
    /// </summary>
    [GeneratedRegex(@"\s(?<id>[0-9A-Za-z]{4}-[0-9A-Za-z]{4}-[0-9A-Za-z]{4})(?:\s+v\.(?<version>\d+)(?:\.\d+)?)?\.[^.\\/]+$", RegexOptions.CultureInvariant)]
    private static partial Regex EchoName();

    /// <inheritdoc/>
    public async Task<byte[]> ReadAsync(string locator, CancellationToken cancellationToken)
    {
        // A locator from another target fails here, before ndOffice is asked for anything.
        string id = DocumentIdOf(locator) ?? throw new DmsTargetException($"The earlier document was not filed to {this.Label}.", false);
        try
        {
            byte[] document = await work.ReadAsync(id, cancellationToken).ConfigureAwait(false);
            // 256 MB is 268,435,456 bytes. The check runs after the whole document has been read.
            long cap = ReadingLimitMb * 1024L * 1024L;
            if (document.Length > cap)
            {
                // This is not one of the exceptions caught below, so it passes through as it is.
                throw new DmsTargetException($"The earlier document is larger than {ReadingLimitMb} MB, more than Create reads.", false);
            }

            return document;
        }
        catch (NetDocumentsMissingException)
        {
            throw this.Missing("open the earlier document");
        }
        catch (NetDocumentsSignedOutException)
        {
            throw new DmsTargetException(
                $"Sign in to {this.Label} from Lornetec Create's Settings, under Connections, to open the earlier document.",
                false, "signedOut");
        }
        catch (NetDocumentsRefusedException e)
        {
            throw new DmsTargetException($"The earlier document could not be opened from {this.Label}: {e.Message}", false, e.Reason);
        }
    }

    /// <summary>
    /// The error for when ndOffice is not installed, naming what could not be done.
    /// </summary>
    private DmsTargetException Missing(string what) =>
        new(this.Label + " needs ndOffice, NetDocuments' desktop app, to " + what + ", and it is not installed on this computer. " +
            "Ask your IT team to install ndOffice, then try again.", false, "ndOfficeMissing");

    /// <summary>
    /// The NetDocuments document ID a filed address holds, or <see langword="null"/> when it is not one.
    /// </summary>
    private static string DocumentIdOf(string locator)
    {
        // Parse can return null. Only a bare document ID counts, so a NetDocuments folder locator
        // is not taken for a document. Owns depends on this.
        Extensibility.DmsLocation where = Extensibility.DmsLocation.Parse(locator);
        return where is not null && where.TargetId == "netdocuments" && DocumentIdPattern().IsMatch(where.Locator)
            ? where.Locator
            : null;
    }

    /// <summary>
    /// A NetDocuments document ID on its own: four letters or digits, three times, joined by hyphens.
    /// </summary>
    [GeneratedRegex("^[0-9A-Za-z]{4}-[0-9A-Za-z]{4}-[0-9A-Za-z]{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex DocumentIdPattern();
}
