namespace Lornetec.HttpListener.Create.Extensibility;

using Lornetec.HttpListener.Create.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The template library backends a Create can choose between, together with the one in use: the
/// first factory that can serve the place the <c>templateLibrary</c> setting names.
/// <para>
/// <b>It re-resolves when the library changes.</b> The setting is read on each use, and the backend
/// in use is found once for whatever place it names now. If the place changes, the next read of
/// <see cref="Current"/> looks again.
/// </para>
/// <para>
/// <see cref="For"/> hands back the same factories aimed at a different library -- its place, its
/// connection and the state folder of the workspace it is used from.
/// </para>
/// </summary>
public sealed class TemplateLibraryBackends : ILibraryPublisher
{
    /// <summary>
    /// Called on every use, so a change to the setting or to the settings' libraries list is seen
    /// at the next read without restarting.
    /// </summary>
    private readonly Func<(string?, LibraryPlace)> _where;
    private readonly TimeProvider _clock;
    private readonly List<ITemplateLibraryBackendFactory> _factories;

    /// <summary>The time an answer on whether the library can be published to is kept, by its
    /// place (see <see cref="RefusalAsync(CancellationToken)"/>).</summary>
    private static readonly TimeSpan AnswerKept = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards the factory list and the resolved backend.
    /// </summary>
    private readonly Lock _lock = new();
    private Resolved? _resolved;
    /// <summary>
    /// Keyed by location only. A different place at the same location reuses the answer until it
    /// expires.
    /// </summary>
    private Answer? _answer;

    /// <summary>Reads the library place from the host's settings, with the primary library's
    /// connection and the given state folder, and takes the factories to choose from. It
    /// re-resolves, below, when the setting changes rather than at startup.</summary>
    public TemplateLibraryBackends(
        ICreateSettings settings,
        IEnumerable<ITemplateLibraryBackendFactory> factories,
        TimeProvider? clock = null,
        string? stateFolder = null)
        : this(
            () => (
                settings.Get("templateLibrary")?.Trim(),
                new LibraryPlace(PrimaryConnection(settings), stateFolder)),
            new List<ITemplateLibraryBackendFactory>(),
            clock)
    {
        // Goes through Add so a kind registered twice throws here too, as it would later.
        foreach (ITemplateLibraryBackendFactory factory in factories)
        {
            Add(factory);
        }
    }

    /// <summary>The primary libraries list entry's connection parameters. No list, or one that
    /// cannot be read, leaves the primary unset rather than failing.</summary>
    private static string? PrimaryConnection(ICreateSettings settings)
    {
        try
        {
            // Only the first entry counts, and only when it is marked primary. A primary listed
            // second gives no connection.
            var library = LibraryList.Of(settings) is { Count: >= 1 } libraries ? libraries[0] : null;
            return library is { Primary: true } ? library.Connection : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only read and permission failures are swallowed. Any other exception from reading
            // the list propagates out of every use.
            return null;
        }
    }

    /// <summary>The place the in-use backend is resolved from -- with a <c>null</c> location where
    /// there is none -- together with the way that place is reached, and the factories to choose
    /// from.</summary>
    private TemplateLibraryBackends(
        Func<(string?, LibraryPlace)> where,
        List<ITemplateLibraryBackendFactory> factories,
        TimeProvider? clock)
    {
        this._where = where;
        // The list is kept, not copied. An instance made by For shares it with this one, so a kind
        // added to either is offered by both.
        this._factories = factories;
        this._clock = clock ?? TimeProvider.System;
    }

    /// <summary>These backends, aimed at <paramref name="library"/>'s place instead of the one the
    /// Create's setting points at: the same factories, the library's own location, its own
    /// connection parameters and the state folder of the workspace it is used from. The answer
    /// kept on <see cref="RefusalAsync(CancellationToken)">RefusalAsync</see> is kept apart, so one
    /// library's answer never stands for another's.</summary>
    public TemplateLibraryBackends For(LibraryEntry library, string? stateFolder) =>
        new(() => (library.Location, new LibraryPlace(library.Connection, stateFolder)), this._factories, this._clock);

    /// <summary>The backends this service can choose between, after any <see cref="Add">Add</see>s.</summary>
    public IReadOnlyList<ITemplateLibraryBackendFactory> Factories
    {
        get
        {
            using (this._lock.EnterScope())
            {
                // A copy, so a later Add does not change a list already handed out.
                return [.. this._factories];
            }
        }
    }

    /// <summary>Offers another library backend to choose from, named by
    /// <see cref="ITemplateLibraryBackendFactory.Id">the kind</see> the <c>templateLibrary</c>
    /// setting is set from. A kind can be registered only once.
    /// </summary>
    public TemplateLibraryBackends Add(ITemplateLibraryBackendFactory factory)
    {
        using (this._lock.EnterScope())
        {
            // One kind per Id. Without this, the earlier of two same-Id factories would always win
            // resolution and the later one would never be used.
            if (this._factories.Any(known => known.Id == factory.Id))
            {
                throw new ArgumentException(
                    $"A template library kind '{factory.Id}' is already registered.",
                    nameof(factory));
            }

            this._factories.Add(factory);
            this._resolved = null; // a newly added kind may now be the one the value names
        }

        return this;
    }

    /// <summary>The backend the current value names, found among <see cref="Factories">this
    /// service's factories</see> and resolved once for this library place -- <c>null</c> where the setting has no value, or where no factory here can
    /// serve it (see <see cref="Description" />).</summary>
    public ITemplateLibraryBackend? Current => this.Resolve()?.Backend;

    private Resolved? Resolve()
    {
        (string? location, LibraryPlace place) = this._where();
        // With no location, nothing is resolved or cached, and the lock is not taken.
        if (string.IsNullOrEmpty(location))
        {
            return null;
        }

        using (this._lock.EnterScope())
        {
            // Resolution is redone only when the location or the place differs. For a place this
            // depends on how LibraryPlace defines equality.
            if (this._resolved?.Location != location || this._resolved.Place != place)
            {
                // Factories are asked in the order they were added, and the first non-null backend
                // wins. A result where no factory matched is cached too, so factories are not
                // asked again until the location, the place or the list changes.
                this._resolved = new Resolved(
                    location,
                    place,
                    this._factories
                        .Select(factory => factory.Create(location, place))
                        .FirstOrDefault(backend => backend != null));
            }

            return this._resolved;
        }
    }

    /// <summary>What the current backend calls the library, if there is one, otherwise that the
    /// setting names no library.</summary>
    public string Description => Current?.Description ?? "(no template library set)";

    /// <summary>Whether the setting names a library one of the factories can serve.</summary>
    public bool IsAvailable => Current != null;

    /// <summary>Why the library in use cannot be published to, or <c>null</c> where nothing
    /// stands in the way or no library is in use. The answer is kept for a few minutes, by the
    /// library's location.</summary>
    public async Task<string?> RefusalAsync(CancellationToken cancellationToken)
    {
        // Resolved once, so the backend and the location used as the cache key belong to the same
        // resolution.
        Resolved? resolved = this.Resolve();
        ITemplateLibraryBackend? current = resolved?.Backend;
        // Null means no refusal, so with no usable library, publishing is not reported as blocked.
        if (resolved == null || current == null)
        {
            return null;
        }

        // Reused for a few minutes if the library is still the one the answer was given for.
        Answer? cached = this._answer;
        // For an answer taken at 10:00:00, it is reused up to 10:04:59.999. From 10:05:00 the
        // library is asked again.
        if (cached is { } answer && answer.Location == resolved.Location
            && this._clock.GetUtcNow() - answer.At < AnswerKept)
        {
            return answer.Refusal;
        }

        try
        {
            using ITemplateLibrarySession? session = await current
                .OpenAsync(forWriting: false, cancellationToken).ConfigureAwait(false);
            // This is not cached, so the next call tries to reach the library again.
            if (session == null)
            {
                return "Lornetec Create could not reach the template library to check that you can"
                    + " publish to it. Check you are signed in and the library can be reached, then read it again.";
            }

            string? refusal = await session.RefusalAsync(cancellationToken).ConfigureAwait(false);
            // A null refusal, meaning publishing is allowed, is kept for five minutes as well.
            // Only answers that reached the library are kept.
            this._answer = new Answer(resolved.Location, this._clock.GetUtcNow(), refusal);
            return refusal;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Answered as unavailable rather than let one library being out of reach turn into a
            // failed request.
            return "Lornetec Create could not reach the template library to check that you can publish to it."
                + " Check you are signed in and the library can be reached, then read it again.";
        }
    }

    /// <summary>Why a folder of this library cannot be published to, or <c>null</c> where nothing
    /// stands in the way or no library is in use
    /// (see <see cref="ILibraryPublisher.RefusalAsync(CancellationToken)" />).</summary>
    public async Task<string?> RefusalAsync(string folder, CancellationToken cancellationToken)
    {
        ITemplateLibraryBackend? current = Current;
        if (current == null)
        {
            return null;
        }

        // The answer is one folder's, not the library's, so it is not cached.
        try
        {
            using ITemplateLibrarySession? session = await current
                .OpenAsync(forWriting: false, cancellationToken).ConfigureAwait(false);
            // The same text as in the library-wide check, but nothing is cached on either path.
            return session == null
                ? "Lornetec Create could not reach the template library to check that you can publish to it."
                    + " Check you are signed in and the library can be reached, then read it again."
                : await session.RefusalAsync(folder, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return "Lornetec Create could not reach the template library to check that you can publish to it."
                + " Check you are signed in and the library can be reached, then read it again.";
        }
    }

    /// <summary>Asks the library for a session and writes to it: opens one for writing,
    /// writes, and closes the session however that goes. Failing to obtain the session is
    /// answered with a <see cref="LibraryWriteException" />, the same as no library being set.</summary>
    public async Task WriteAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        // Throws LibraryWriteException before the try when there is no library or no session, so
        // there is nothing to close then.
        ITemplateLibrarySession session = await OpenForWriteAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await session.WriteAsync(path, content, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            session?.Dispose();
        }
    }

    /// <summary>Writes to the library only what isn't there already, saying whether it was
    /// done. The session behind it is opened and closed the same way as in
    /// <see cref="WriteAsync" />.</summary>
    public async Task<bool> CreateAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        ITemplateLibrarySession session = await OpenForWriteAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await session.CreateAsync(path, content, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            session?.Dispose();
        }
    }

    /// <summary>Deletes a file in the library: opens a session for writing, deletes the file,
    /// and closes the session (<see cref="WriteAsync" /> tells the story).</summary>
    public async Task DeleteAsync(string path, CancellationToken cancellationToken)
    {
        ITemplateLibrarySession session = await OpenForWriteAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await session.DeleteAsync(path, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            session?.Dispose();
        }
    }

    /// <summary>The current content of the library file at a path of containing folder names
    /// and a file name, or <c>null</c> where there isn't one there -- read with a session for
    /// reading.
    /// </summary>
    public async Task<byte[]?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        // No library throws instead of returning null. Null is kept for a missing file.
        ITemplateLibraryBackend backend = Current
            ?? throw new LibraryWriteException("No template library is set.");

        using ITemplateLibrarySession session = await backend.OpenAsync(forWriting: false, cancellationToken).ConfigureAwait(false)
            ?? throw new LibraryWriteException($"The template library {backend.Description} cannot be reached.");

        // The tree is read down the path: the folder's children are listed, the next part of the
        // path is found among them, and so on down to the file.
        string? folder = null;
        // Empty segments are dropped, so "a//b/" reads as "a/b". An empty path has no parts and
        // ends in the final null.
        string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < parts.Length; index++)
        {
            // A null folder lists the top of the library.
            IReadOnlyList<LibraryItem> children = await session.ChildrenAsync(folder, cancellationToken).ConfigureAwait(false);
            var last = index == parts.Length - 1;
            // Parts before the last must be folders and the last must be a file. Names match
            // ignoring case, and on duplicates the first listed wins.
            LibraryItem? item = children.FirstOrDefault(child => child.IsFolder != last
                && string.Equals(child.Name, parts[index], StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                return null;
            }

            if (last)
            {
                // The stream is copied whole into memory, so the file is held entirely as a byte
                // array.
                await using Stream content = await session.OpenAsync(item, cancellationToken).ConfigureAwait(false);
                using MemoryStream bytes = new();
                await content.CopyToAsync(bytes, cancellationToken).ConfigureAwait(false);
                return bytes.ToArray();
            }

            // Descends by the item's id, not its name.
            folder = item.Id;
        }

        return null;
    }

    /// <summary>
    /// Opens a session for reading, with the same errors as ReadAsync, and hands the listing to the
    /// caller.
    /// </summary>
    public async Task<LibraryTree> TreeAsync(CancellationToken cancellationToken)
    {
        ITemplateLibraryBackend backend = Current
            ?? throw new LibraryWriteException("No template library is set.");
        // Not disposed here, since the returned tree takes ownership of it.
        ITemplateLibrarySession session = await backend.OpenAsync(forWriting: false, cancellationToken).ConfigureAwait(false)
            ?? throw new LibraryWriteException($"The template library {backend.Description} cannot be reached.");

        // The tree owns the session from here and disposes of it once it has been listed.
        return new LibraryTree(session, session);
    }

    /// <summary>Opens a session on the current library for writing, or says there isn't one --
    /// the same answer as <see cref="WriteAsync" />, for the same reasons.</summary>
    private async Task<ITemplateLibrarySession> OpenForWriteAsync(CancellationToken cancellationToken)
    {
        ITemplateLibraryBackend backend = Current ?? throw new LibraryWriteException("No template library is set.");

        // Same refusals as reading, but the session is opened for writing.
        return (await backend.OpenAsync(forWriting: true, cancellationToken).ConfigureAwait(false))
            ?? throw new LibraryWriteException($"The template library {backend.Description} cannot be reached.");
    }

    /// <summary>The backend resolved for a location and place; resolved again once either of
    /// them changes.</summary>
    private sealed record Resolved(string Location, LibraryPlace Place, ITemplateLibraryBackend? Backend);

    /// <summary>The opinion on whether the library can be published to, at the time of
    /// asking -- read again once <see cref="TemplateLibraryBackends.AnswerKept"/> has passed, or
    /// once the library's location changes.</summary>
    private sealed record Answer(string Location, DateTimeOffset At, string? Refusal);
}
