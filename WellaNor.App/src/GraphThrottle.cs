/*
 * Runs requests under a cap on how many are in flight and retries those that fail with throttling
 * (429 or 503, or a SharePoint throttle error) or a timeout. RunAsync takes a slot through
 * WaitTurnAsync, runs the request, then records a success or sets a shared pause, and always frees
 * the slot in Release, which wakes all queued callers to recheck. The cap starts at four, is
 * halved when a new pause begins and grows back by one after 32 successes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.Dms.SharePoint;
using Microsoft.Kiota.Abstractions;

namespace WellaNor.App;
internal sealed class GraphThrottle
{
    public const int MostAtOnce = 4;

    private static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TimeoutDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);

    private readonly Func<TimeSpan, Task> wait;
    private readonly Lock gate = new();
    private readonly List<TaskCompletionSource> waiters = [];
    /// <summary>
    /// Completed when no pause is active; callers wait on it before taking a slot.
    /// </summary>
    private Task pause = Task.CompletedTask;

    private int limit = MostAtOnce;

    private int running;
    private int successes;

    public GraphThrottle(Func<TimeSpan, Task>? wait = null)
    {
        this.wait = wait ?? (delay => Task.Delay(delay));
    }

    public int Limit
    {
        get
        {
            using Lock.Scope _ = gate.EnterScope();
            return limit;
        }
    }

    public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> request, CancellationToken cancellationToken)
    {
        // Loops until a success or an exception RetryDelay rejects, which propagates unchanged.
        for (int attempt = 1; ; attempt++)
        {
            // Outside the try, so a cancelled wait, which took no slot, never reaches Release.
            await WaitTurnAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                T result = await request(cancellationToken).ConfigureAwait(false);
                RecordSuccess();
                return result;
            }
            catch (Exception e) when (RetryDelay(e, attempt) is { } delay)
            {
                // Set before the finally runs Release, so woken waiters see the pause and wait on
                // it.
                Pause(delay);
            }
            finally
            {
                Release();
            }
        }
    }

    private static TimeSpan? RetryDelay(Exception exception, int attempt)
    {
        TimeSpan? retryAfter;
        switch (exception)
        {
            case SharePointThrottledException throttled:
                retryAfter = throttled.RetryAfter;
                break;
            case ApiException { ResponseStatusCode: 429 or 503 } api:
                // Only a whole number of seconds is read, since NumberStyles.None rejects signs
                // and spaces; a date or other text gives null and the backoff below.
                retryAfter = api.ResponseHeaders.FirstOrDefault(header => string.Equals(header.Key, "Retry-After", StringComparison.OrdinalIgnoreCase)).Value?.FirstOrDefault() is { } text && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int seconds)
                    ? TimeSpan.FromSeconds(seconds)
                    : null;
                break;
            case TaskCanceledException when exception.InnerException is TimeoutException:
                retryAfter = TimeoutDelay;
                break;
            default:
                return null;
        }

        // With no server value, attempt 3 waits 30 seconds; a Retry-After of 600 is capped to five
        // minutes.
        TimeSpan delay = retryAfter ?? BaseDelay * attempt;
        return delay > MaxDelay
            ? MaxDelay
            : delay;
    }

    private async Task WaitTurnAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task next;
            using (Lock.Scope _ = gate.EnterScope())
            {
                if (pause.IsCompleted)
                {
                    if (running < limit)
                    {
                        running++;
                        return;
                    }

                    TaskCompletionSource waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    waiters.Add(waiter);
                    next = waiter.Task;
                }
                else
                {
                    next = pause;
                }
            }

            await next.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private void Release()
    {
        using Lock.Scope _ = gate.EnterScope();
        running--;
        // Every waiter is woken and rechecks the limit; those that lose the race queue again.
        foreach (TaskCompletionSource waiter in waiters)
        {
            waiter.TrySetResult();
        }

        waiters.Clear();
    }

    private void RecordSuccess()
    {
        using Lock.Scope _ = gate.EnterScope();
        // Example: at limit 2, the 32nd success since the last change or pause raises it to 3.
        if (++successes < 32 || limit == MostAtOnce)
        {
            return;
        }

        limit++;
        successes = 0;
    }

    private void Pause(TimeSpan delay)
    {
        using Lock.Scope _ = gate.EnterScope();
        successes = 0;
        Task delayed = wait(delay);
        // Only a pause starting from none halves the limit, e.g. 4 to 2; overlapping pauses are
        // joined so callers wait for the longest.
        if (pause.IsCompleted)
        {
            limit = Math.Max(1, limit / 2);
            pause = delayed;
            return;
        }

        pause = Task.WhenAll(pause, delayed);
    }
}
