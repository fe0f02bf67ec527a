/*
 * Runs passes strictly one after another, and lets non-interactive requests share one queued pass
 * instead of stacking duplicates.
 */
namespace WellaNor.App;

internal sealed class SyncTurns
{
	private readonly Func<bool, Task> _pass;

	private Task? _silent;
	private Task _tail;

	public SyncTurns(Func<bool, Task> pass)
	{
		_pass = pass;
		_tail = Task.CompletedTask;
	}

	public Task RunAsync(bool interactive)
	{
		if (!interactive && _silent is { } silent)
		{
			return silent;
		}

		var previous = _tail;

		Task? chained = null;
		chained = ChainAfterCompletionAsync();
		// Only a non-interactive pass still waiting behind an unfinished one becomes shareable.
		if (!interactive && !chained.IsCompleted && !previous.IsCompleted)
		{
			_silent = chained;
		}

		_tail = chained;
		return chained;

		async Task ChainAfterCompletionAsync()
		{
			try
			{
				await previous;
			}
			catch (Exception e) when (e is not OutOfMemoryException)
			{
				// Faulted queue shouldn't block the next pass.
			}

			// Once started, it stops being shared, so later silent requests queue a fresh pass.
			if (ReferenceEquals(_silent, chained))
			{
				_silent = null;
			}

			await _pass(interactive);
		}
	}
}
