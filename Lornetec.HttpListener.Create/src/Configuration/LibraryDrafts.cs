using System.Text.Json;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The drafts this computer keeps in a <see cref="ILibraryPublisher">library</see> so another
/// can reopen and continue them.
/// </summary>
/// <remarks>
/// A draft lives in its own folder, and that folder is what is published: <see cref="Folder"/>
/// is just where the same completed save is put where another computer will look, under the
/// draft's own id. Every file in the folder is carried, so there is no list to forget to extend.
/// </remarks>
public static class LibraryDrafts
{
	/// <summary>
	/// The only folder drafts are ever kept in. It starts with an underscore so a listing of
	/// the library shows it where it stands: not a document anyone is filing, and not something
	/// to tidy away.
	/// </summary>
	public const string Folder = "_drafts";

	/// <summary>The one file this module adds to a draft's folder; every other file in it is the draft.</summary>
	public const string SavedFile = "saved.json";

	private static readonly JsonSerializerOptions Json = new(CreateJson.Options)
	{
		WriteIndented = true,
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// PathOf("x", "saved.json") gives _drafts/x/saved.json.
	/// </summary>
	public static string PathOf(string id, string file) => $"{Folder}/{id}/{file}";

	/// <summary>
	/// Writes the draft's folder into the library: every file in it, and one
	/// <see cref="SavedFile"/> listing those files. Returns when they are in the library.
	/// </summary>
	/// <remarks>
	/// Each file is read as it is written, so nothing may save over the folder meanwhile;
	/// <see cref="LibraryDraftUploads"/> runs the uploads of one draft one at a time.
	/// </remarks>
	public static async Task SaveAsync(ILibraryPublisher library, string id, string draftFolder,
		string by, DateTimeOffset at, CancellationToken cancellationToken)
	{
		// With no folder nothing is written or deleted, and the copy in the library stays as it
		// was.
		if (!Directory.Exists(draftFolder))
			return;

		// Paths in the library use '/', whatever this computer uses: C:\d\img\a.png under C:\d
		// becomes img/a.png.
		string Made(string path) => Path.GetRelativePath(draftFolder, path).Replace('\\', '/');

		// What the library was left with, read once: the files this completed save did not
		// replace are its own and are removed below — a draft renamed away would otherwise
		// linger by the old name.
		var previous = await ReadSavedAsync(library, id, cancellationToken).ConfigureAwait(false);

		// Files first, the list last: the list is what tells another computer the publishing
		// has finished, so it must not be there until everything it names is.
		var files = Directory.EnumerateFiles(draftFolder, "*", SearchOption.AllDirectories).Select(Made)
			.Order(StringComparer.Ordinal).ToList();

		foreach (var file in files)
			await library.WriteAsync(PathOf(id, file), await File.ReadAllBytesAsync(Path.Combine(draftFolder, file), cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

		await library.WriteAsync(PathOf(id, SavedFile),
			JsonSerializer.SerializeToUtf8Bytes(new LibraryDraftSaved(by, at, files), Json), cancellationToken).ConfigureAwait(false);

		// This runs after the new list is written, so the list in the library never names a file
		// deleted here. With no earlier record nothing is deleted, and names are compared exactly,
		// case included. If the previous list held a.txt and old.txt and now only a.txt remains,
		// old.txt is deleted.
		foreach (var left in previous?.Files.Except(files, StringComparer.Ordinal) ?? [])
			await library.DeleteAsync(PathOf(id, left), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Removes everything <see cref="SaveAsync"/> put in the library, including the draft's
	/// folder. Nothing to remove is nothing to do, not a failure.
	/// </summary>
	/// <remarks>
	/// The record is read first: it lists what was put. The folder left behind is removed last,
	/// so it cannot bring the draft back into a listing built by reading folders.
	/// </remarks>
	public static async Task RemoveAsync(ILibraryPublisher library, string id, CancellationToken cancellationToken)
	{
		var saved = await ReadSavedAsync(library, id, cancellationToken).ConfigureAwait(false);

		// No readable record means nothing is removed, even if files sit under the draft's folder.
		if (saved == null)
			return;

		foreach (var file in saved.Files)
			await library.DeleteAsync(PathOf(id, file), cancellationToken).ConfigureAwait(false);

		// The record goes after the files it names, so a removal that fails midway leaves a record
		// naming what remains, and the next removal can finish it.
		await library.DeleteAsync(PathOf(id, SavedFile), cancellationToken).ConfigureAwait(false);

		var folder = $"{Folder}/{id}";

		await library.DeleteAsync(folder, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>The record of a draft saved into this library; absent or unreadable is nothing saved.</summary>
	public static async Task<LibraryDraftSaved?> ReadSavedAsync(ILibraryPublisher library,
		string id, CancellationToken cancellationToken)
		=> ParseSaved(await library.ReadAsync(PathOf(id, SavedFile), cancellationToken).ConfigureAwait(false));

	/// <summary>
	/// <see cref="ReadSavedAsync"/> over bytes already in hand, for the callers that list many
	/// at once and will not read every record again to do it.
	/// </summary>
	public static LibraryDraftSaved? ParseSaved(byte[]? bytes)
	{
		if (bytes == null)
			return null;

		try
		{
			// This can still return null, for a document that is JSON null.
			return JsonSerializer.Deserialize<LibraryDraftSaved>(bytes, Json);
		}
		catch (JsonException)
		{
			return null;
		}
	}
}

/// <summary>
/// The running upload of each library draft, so that it can be waited for and shown as
/// unfinished.
/// </summary>
public sealed class LibraryDraftUploads : IDisposable
{
	/// <summary>
	/// How long an upload waits before it reads the folder, so the edits of a burst become one upload.
	/// </summary>
	public TimeSpan Settle { get; init; } = TimeSpan.FromSeconds(2);

	/// <summary>
	/// Saves the draft's folder into <paramref name="library"/>, for
	/// <paramref name="draftFolder"/>'s draft <paramref name="id"/>, off the session task.
	/// The folder is read once <see cref="Settle"/> has passed, so the edits of a burst become
	/// one upload instead of one each. Two uploads of the same draft never run at once, and the
	/// one that lands last follows the one that was asked last.
	/// </summary>
	/// <remarks>
	/// Whether an upload is still the latest is decided when it starts, not when it was asked.
	/// </remarks>
	public Task Saved(ILibraryPublisher library, string id, string draftFolder, string by, DateTimeOffset at)
	{
		// Keys compare ignoring case, so ids that differ only in case share one queue and one
		// number.
		var key = KeyOf(library, id);

		// The number is taken here, when asked: taken in the task below, every upload would
		// read the latest number and none of a burst would be skipped.
		var mine = _latest.AddOrUpdate(key, 1, (_, was) => was + 1);

		// A save asked after a removal ends the removing state at once, before its upload runs.
		_removing.TryRemove(key, out _);

		return Queue(key, async cancellationToken =>
		{
			// Only the last of a burst is uploaded.
			if (_latest.GetValueOrDefault(key) != mine || !Directory.Exists(draftFolder))
				return;

			await LibraryDrafts.SaveAsync(library, id, draftFolder, by, at, cancellationToken).ConfigureAwait(false);
		}, $"Draft {id} is saved on this computer but not in the library");
	}

	/// <summary>
	/// Removes the draft's copy in the library, off the session task. Until it is done,
	/// <see cref="IsRemoving"/> says so.
	/// </summary>
	public Task Removed(ILibraryPublisher library, string id)
	{
		var key = KeyOf(library, id);

		// Bumping the number here too makes any save of this draft that is still settling skip
		// itself, so an older save cannot follow the removal and bring the copy back.
		var mine = _latest.AddOrUpdate(key, 1, (_, was) => was + 1);

		// What says, while this runs, that the copy in the library is not this computer's
		// (the card and the toggle must not read as available).
		_removing[key] = 0;

		return Queue(key, async cancellationToken =>
		{
			try
			{
				await LibraryDrafts.RemoveAsync(library, id, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				// Only if nothing was asked after this one; a later save or removal owns the state now.
				if (_latest.GetValueOrDefault(key) == mine)
					_removing.TryRemove(key, out _);
			}
		}, $"Draft {id} is gone from this computer, but its copy in the library could not be removed");
	}

	/// <summary>Whether the draft's copy in the library is gone, or is about to be.</summary>
	/// <remarks>
	/// Says the copy is <b>not</b> this computer's, so a draft being removed must not read as
	/// one that is available. The folder it was read into is this computer's and unaffected.
	/// </remarks>
	public bool IsRemoving(ILibraryPublisher library, string id) => _removing.ContainsKey(KeyOf(library, id));

	/// <summary>
	/// Cancels every upload and waits, at most <see cref="DrainLimit"/>, for them to end.
	/// An upload that did not finish is no different from one on a disconnected computer.
	/// </summary>
	public void Dispose()
	{
		// A second Dispose must not run the wait again.
		if (_closing.IsCancellationRequested)
			return;

		_closing.Cancel();

		try
		{
			// On a timeout this just returns, and uploads still running see only the cancelled
			// token.
			Task.WaitAll(_chains.Values.ToArray(), DrainLimit);
		}
		catch (AggregateException)
		{
			// An upload that failed was logged when it happened.
		}

		_closing.Dispose();
	}

	/// <summary>How long <see cref="Dispose"/> waits for running uploads to end.</summary>
	private static readonly TimeSpan DrainLimit = TimeSpan.FromSeconds(10);

	private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(LibraryDraftUploads));

	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task> _chains
		= new(StringComparer.OrdinalIgnoreCase);

	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _latest
		= new(StringComparer.OrdinalIgnoreCase);

	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _removing
		= new(StringComparer.OrdinalIgnoreCase);

	private readonly CancellationTokenSource _closing = new();

	/// <summary>
	/// One queue per library and draft, so that several libraries do not share one serial
	/// queue where a stalled server holds up the rest.
	/// </summary>
	private static string KeyOf(ILibraryPublisher library, string id) => library.Description + "|" + id;

	/// <summary>
	/// Runs <paramref name="work"/> after the settle, serialised per draft. The settle comes
	/// first so a burst of asks coalesces; after it, <paramref name="work"/> checks
	/// <see cref="_latest"/> at that moment.
	/// </summary>
	private Task Queue(string key, Func<CancellationToken, Task> work, string failed)
	{
		if (_closing.IsCancellationRequested)
			return Task.CompletedTask; // already gone; no one would look at the result, and none is started.

		var token = _closing.Token;

		// Each step is chained to the previous step of the same key, so one draft's uploads run
		// one after another while other keys run alongside. The continuation ignores how the
		// previous step ended, because Step catches its own failures. It takes no token, so it
		// still runs after a dispose. Unwrap makes the chain end when Step ends, not when it
		// starts.
		return _chains.AddOrUpdate(key, _ => Step(), (_, before) => before.ContinueWith(_ => Step(),
			CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap());

		async Task Step()
		{
			try
			{
				// Every step waits its own settle after the one before it ends. In a burst of
				// three saves, the first two each wait 2 s and skip, and the third waits 2 s more
				// and uploads, about 6 s after the first ask.
				await Task.Delay(Settle, token).ConfigureAwait(false);

				await work(token).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested)
			{
				// A dispose; any other cancellation is logged below like a failure.
			}
			catch (Exception ex)
			{
				// Nobody awaits the chain, so the failure is logged here.
				Log.Warn($"{failed}: {ex.Message}");
			}
		}
	}
}
