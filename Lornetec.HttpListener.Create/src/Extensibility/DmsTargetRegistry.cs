using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// The document systems Create can file into: one active system, chosen by configuration, and
/// others bound to a connection. A document remembers where it went, so a later command works
/// on it where it lives. The registry is itself an <see cref="IDmsTarget"/> and forwards each
/// call to the system it belongs to.
/// </summary>
public sealed partial class DmsTargetRegistry : IDmsTarget
{
    /// <summary>
    /// Read on every For call, so a change to the configured system takes effect without rebuilding
    /// the registry.
    /// </summary>
    private readonly Func<string> _configured;
    /// <summary>
    /// Invoked on every read and never cached, so a target that leaves the live source drops out at
    /// once.
    /// </summary>
    private readonly Func<IReadOnlyList<IDmsTarget>> _live;
    /// <summary>
    /// Guarded by _lock. Targets from _live are never stored here.
    /// </summary>
    private readonly List<IDmsTarget> _targets = [];
    private readonly Lock _lock = new();

    /// <summary>Builds the registry from the installation's targets (the built-ins and the folder's enabled plugins).</summary>
    /// <remarks>
    /// <paramref name="live"/> supplies targets that come and go while the host is running. It is
    /// fetched fresh on every read rather than captured.
    /// </remarks>
    public DmsTargetRegistry(Func<string> configured, IEnumerable<IDmsTarget> targets, Func<IReadOnlyList<IDmsTarget>>? live = null)
    {
        _configured = configured;
        _live = live ?? (() => []);
        // Goes through Add so built-in targets get the same duplicate check. A duplicate throws
        // out of the constructor.
        foreach (var target in targets) Add(target);
    }

    /// <summary>The targets, including any the live source supplies right now.</summary>
    public IReadOnlyList<IDmsTarget> Targets
    {
        get
        {
            using var scope = _lock.EnterScope();
            // A fresh copy on each read, so callers can enumerate while Add runs. Registered
            // targets come before live ones, so they win every FirstOrDefault below.
            return [.. _targets, .. _live()];
        }
    }

    /// <summary>
    /// Adds another target at run time - a connector that carried a document sink registers its
    /// own as soon as it signs in, rather than Create waiting for a restart.
    ///
    /// Refuses a second sink for one system through one connection.
    /// </summary>
    /// <exception cref="ArgumentException">A sink for that system is already registered through the same connection.</exception>
    public DmsTargetRegistry Add(IDmsTarget target)
    {
        using (_lock.EnterScope())
        {
            // Uniqueness is per (Id, Connection), with a null Connection as its own key: one
            // unconnected and one connected target may share an Id. Live targets are not checked.
            if (_targets.Any(known => known.Id == target.Id && known.Connection == target.Connection))
                throw new ArgumentException(
                    $"A document system '{target.Id}' is already registered{(target.Connection is null ? string.Empty : $" for connection '{target.Connection}'")}.",
                    nameof(target));

            _targets.Add(target);
        }
        return this;
    }

    /// <summary>The active system - this registry as an <see cref="IDmsTarget"/> forwards writes to it.</summary>
    public IDmsTarget Current => For(null);

    /// <summary>
    /// The target for a matter filed - or a document opened or saved - through
    /// <paramref name="connection"/>: the configured system's target for that connection, else
    /// another system bound to it (other than Microsoft 365), else the configured system's
    /// unconnected target.
    ///
    /// A connection no system claims refuses once the configured system has a connected target:
    /// a matter filed through an organisation this computer does not sign in to is not Create's to edit.
    /// </summary>
    /// <exception cref="DmsTargetException">The connection names an organisation this install does not reach.</exception>
    public IDmsTarget For(string? connection)
    {
        var targets = Targets;
        // The empty case throws InvalidOperationException, not DmsTargetException.
        if (targets.Count == 0) throw new InvalidOperationException("No document system is registered.");
        var configured = _configured();
        var byConfigured = targets.Where(target => target.Id == configured).ToList();
        // An unknown configured id falls back to the first target's id, which is the first
        // registered target or else the first live one.
        if (byConfigured.Count == 0)
            byConfigured = targets.Where(target => target.Id == targets[0].Id).ToList();

        if (connection is not null)
        {
            // An exact match on the configured system always wins over any other system on the
            // same connection.
            var sameConnection = byConfigured.FirstOrDefault(target => target.Connection == connection);
            if (sameConnection is not null) return sameConnection;
        }

        // Only the first target bound to the connection is considered. If it is microsoft365, no
        // later target on that connection is tried, and the code falls through to the configured
        // system.
        var claimed = connection is null ? null : targets.FirstOrDefault(target => target.Connection == connection);
        if (claimed is not null && claimed.Id != "microsoft365") return claimed;

        // Not reached when the claimed target is microsoft365, because claimed is then not null,
        // so that case never throws.
        if (connection is not null && claimed is null)
        {
            // With no connected target on the configured system, an unknown connection falls back
            // to the unconnected target instead of refusing.
            if (byConfigured.Any(target => target.Connection is not null))
                throw new DmsTargetException(
                    $"This matter belongs to the organisation '{connection}', which Lornetec Create on this computer does not sign in to. " +
                    "Ask your firm's Create administrator to add it, or check the matter's Organisation.",
                    permissionDenied: false);
        }

        // byConfigured is never empty here: either the configured id matched, or the fallback
        // includes targets[0]. Indexing [0] is for when every configured target has a connection.
        return byConfigured.FirstOrDefault(target => target.Connection is null) ?? byConfigured[0];
    }

    /// <inheritdoc/>
    public string Id => Current.Id;

    /// <inheritdoc/>
    public string Label => Current.Label;

    /// <inheritdoc/>
    public bool Owns(string locator) => Targets.Any(target => target.Owns(locator));

    /// <summary>Files the document - the same as filing a <see cref="DmsFiling"/> made of these parts.</summary>
    public Task<FiledDocument> FileAsync(MatterRecord matter, DmsLocation folder, string fileName, byte[] docx,
        CancellationToken cancellationToken) =>
        FileAsync(new DmsFiling { Matter = matter, Folder = folder, FileName = fileName, Docx = docx },
            cancellationToken);

    /// <summary>
    /// The target for a filing without a matter: the given one where it files without a matter,
    /// else a Microsoft 365 system that does (one with no connection first), else the given one.
    /// </summary>
    private IDmsTarget WithoutMatter(IDmsTarget target)
    {
        // A target that files without a matter is kept as is, even when Microsoft 365 is also
        // available.
        if (!target.FilesWithoutMatter)
        {
            // An unconnected Microsoft 365 target sorts first (0 before 1). Among equals,
            // registration order decides.
            var filer = Targets.Where(other => other.Id == "microsoft365"
                && other.FilesWithoutMatter).OrderBy(other => other.Connection is null ? 0 : 1)
                .FirstOrDefault();
            // When no Microsoft 365 filer exists, the original target is returned even though it
            // cannot file without a matter. FilesWithoutMatter then reports false.
            if (filer is null) return target;
            return filer;
        }
        return target;
    }

    /// <summary>A locator's existence - null where its system cannot say (no known system owns it).</summary>
    public bool? Exists(string locator) => Exists(locator, connection: null);

    /// <inheritdoc/>
    public bool? Exists(string locator, string? connection) => Owner(locator, connection)?.Exists(locator);

    /// <summary>A locator's existence, asked over the network where that is how its system answers - null where its system cannot say.</summary>
    public Task<bool?> ExistsAsync(string locator, CancellationToken cancellationToken) =>
        ExistsAsync(locator, connection: null, cancellationToken);

    /// <inheritdoc/>
    public Task<bool?> ExistsAsync(string locator, string? connection, CancellationToken cancellationToken) =>
        Owner(locator, connection)?.ExistsAsync(locator, cancellationToken) ?? Task.FromResult<bool?>(null);

    /// <summary>A locator's desktop-Word address, or null where its system offers none.</summary>
    public string? DesktopWordAddress(string locator) => DesktopWordAddress(locator, connection: null);

    /// <inheritdoc/>
    public string? DesktopWordAddress(string locator, string? connection) =>
        Owner(locator, connection)?.DesktopWordAddress(locator);

    /// <summary>Whether an address is this locator's own open file.</summary>
    public bool IsOpenCopyOf(string locator, string? address) => IsOpenCopyOf(locator, connection: null, address);

    /// <inheritdoc/>
    public bool IsOpenCopyOf(string locator, string? connection, string? address) =>
        Owner(locator, connection)?.IsOpenCopyOf(locator, address) ?? false;

    /// <summary>Whether the locator's system keeps its version in the document's own file.</summary>
    public bool SavesInPlace(string locator, string? connection) =>
        Owner(locator, connection)?.VersionsInPlace ?? false;

    /// <summary>Whether the active system lets a command choose its own folder (`/dms/folders`).</summary>
    public bool ChoosesFolders => Current.ChoosesFolders;

    /// <summary>The active system's target for a filing without a matter.</summary>
    public IDmsTarget TargetWithoutMatter => WithoutMatter(Current);

    /// <summary>Whether the selected system files where no matter is given - `TargetWithoutMatter.FilesWithoutMatter`.</summary>
    public bool FilesWithoutMatter => TargetWithoutMatter.FilesWithoutMatter;

    /// <summary>
    /// The profile the location of a matter's documents was read from - asked of the system the
    /// matter's connection names, else the active system.
    /// </summary>
    public Task<IReadOnlyList<ProfileShown>> ProfileShownAsync(DmsFiling filing, CancellationToken cancellationToken) =>
        For(filing.Matter?.Connection).ProfileShownAsync(filing, cancellationToken);

    /// <summary>
    /// The DocId a system stamped on a file's own open copy, or null once none is on it.
    /// </summary>
    /// <remarks>First answer wins.</remarks>
    public async Task<OpenDocId?> DocIdOfAsync(string address, CancellationToken cancellationToken)
    {
        // Targets are asked one after another, never in parallel, and a slow target delays the
        // rest.
        foreach (var target in Targets)
        {
            var id = await target.DocIdOfAsync(address, cancellationToken).ConfigureAwait(false);
            // System is overwritten with the answering target's Id, whatever that target set on
            // it.
            if (id is not null) return id with { System = target.Id };
        }
        return null;
    }

    /// <summary>Lets the user pick the folder for a chosen matter through the matter's system.</summary>
    public Task<ChosenFolder> ChooseFolderAsync(MatterRecord? matter, CancellationToken cancellationToken) =>
        For(matter?.Connection).ChooseFolderAsync(matter, cancellationToken);

    /// <summary>Whether the selected system can list a matter's folders.</summary>
    public bool ListsFolders => Current.ListsFolders;

    /// <summary>Whether the selected system can pick a document to start from.</summary>
    public bool ChoosesDocuments => Current.ChoosesDocuments;

    /// <summary>Lets the user choose an existing document through the matter's system.</summary>
    public Task<ChosenDocument> ChooseDocumentAsync(MatterRecord? matter, CancellationToken cancellationToken) =>
        For(matter?.Connection).ChooseDocumentAsync(matter, cancellationToken);

    /// <summary>Lists a matter's folders through the matter's system.</summary>
    public Task<FolderListing> ListFoldersAsync(MatterRecord? matter, string? under, CancellationToken cancellationToken) =>
        For(matter?.Connection).ListFoldersAsync(matter, under, cancellationToken);

    /// <summary>Reads the bytes at a locator, through the system that owns it.</summary>
    public Task<byte[]> ReadAsync(string locator, CancellationToken cancellationToken) =>
        ReadAsync(locator, connection: null, cancellationToken);

    /// <inheritdoc/>
    public Task<byte[]> ReadAsync(string locator, string? connection, CancellationToken cancellationToken)
    {
        // Ownership is found by Owns across all targets, including live ones, not by For. This is
        // how a document already filed still reads after the configured system changes.
        var owner = Owner(locator, connection)
            ?? throw new DmsTargetException(connection is null
                ? "The earlier document was filed to a system this computer does not reach."
                : $"The earlier document was filed through '{connection}', which this computer does not reach.",
                permissionDenied: false);
        // The owner is called without the connection, because Owner has already picked the target
        // bound to it.
        return owner.ReadAsync(locator, cancellationToken);
    }

    /// <summary>Removes the document at a locator, through the system that owns it.</summary>
    public Task DeleteAsync(string locator, CancellationToken cancellationToken) =>
        DeleteAsync(locator, connection: null, cancellationToken);

    /// <inheritdoc/>
    public Task DeleteAsync(string locator, string? connection, CancellationToken cancellationToken)
    {
        // Throws before anything is sent to any system.
        var owner = Owner(locator, connection) ?? throw new DmsTargetException(
            "That document was filed to a system this computer does not reach, so nothing was removed.",
            permissionDenied: false);
        return owner.DeleteAsync(locator, cancellationToken);
    }

    /// <summary>
    /// The system a locator belongs to - with a connection given, the owning system bound to it;
    /// else an owning system bound to no connection, else whichever system claims it.
    /// </summary>
    private IDmsTarget? Owner(string locator, string? connection)
    {
        // Every owner is collected first, so the connection filter and the unconnected preference
        // choose among owners only.
        var owners = Targets.Where(target => target.Owns(locator)).ToList();
        // With a connection, only an owner bound to exactly that connection counts. An owner on
        // another connection or on none gives null.
        if (connection is not null)
            return owners.FirstOrDefault(target => target.Connection == connection);

        // With no connection, an unconnected owner comes first, else any connected owner in
        // Targets order.
        return owners.FirstOrDefault(target => target.Connection is null)
            ?? owners.FirstOrDefault();
    }
}
