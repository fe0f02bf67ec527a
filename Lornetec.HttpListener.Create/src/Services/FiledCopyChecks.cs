using Lornetec.HttpListener.Create.Extensibility;
using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>Which filed copies are still where the DMS put them, for the view over them.</summary>
/// <remarks>
/// Checking is never on the page's path for long: `GoneAsync` waits at most `Wait` for the
/// checks still running; those go on by themselves, log their own failure, and keep their
/// answer for later requests. A copy gets a new check only when it has never had one or its
/// last one is older than `Fresh`, so reloading neither starts more checks nor waits longer
/// than one request does.
/// </remarks>
public sealed class FiledCopyChecks(TimeProvider clock)
{
    private readonly TimeProvider _clock = clock;
    private readonly Dictionary<(string DmsName, string Id), Check> _checks = [];
    private readonly Lock _lock = new();

    public FiledCopyChecks() : this(TimeProvider.System)
    {
    }

    /// <summary>Old enough that a reload asks the library again.</summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(1);

    /// <summary>How long a request is kept waiting on copies whose check has not returned.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);

    private static readonly ILog Log = LogManager.GetLogger(typeof(FiledCopyChecks));

    /// <summary>The copies the DMS says are gone, either at once or through an answered check,
    /// waiting up to `Wait` for the checks running now. What each check said is kept for its
    /// `Fresh` window; reloads after that ask again.</summary>
    public async Task<IReadOnlySet<(string DmsName, string Id)>> GoneAsync(IDmsTarget dms, IEnumerable<(string DmsName, string Id)> copies, CancellationToken cancellationToken)
    {
        var gone = new HashSet<(string, string)>();
        List<((string DmsName, string Id) Copy, Check Result)> asked = [];
        foreach (var copy in copies.Distinct())
        {
            switch (dms.Exists(copy.DmsName, copy.Id))
            {
                case true:
                    break;
                case false:
                    gone.Add(copy);
                    break;
                case null:
                    asked.Add((copy, Checked(dms, copy)));
                    break;
            }
        }
        var running = asked.Select(each => each.Result.Running).OfType<Task>().ToList();
        if (running.Count > 0)
        {
            // A cancelled request ends the wait without throwing, since WhenAny completes on the
            // cancelled delay. The checks themselves keep running.
            await Task.WhenAny(Task.WhenAll(running), Task.Delay(Wait, _clock, cancellationToken)).ConfigureAwait(false);
        }
        using (_lock.EnterScope())
        {
            // Read under the same lock that LookAsync writes under. A check that failed or has not
            // answered leaves Known null, so the copy stays listed.
            gone.UnionWith(asked.Where(each => each.Result.Known is false).Select(each => each.Copy));
        }
        return gone;
    }

    /// <summary>The copy's check, begun now if it was never checked or its last one is stale. `Running`
    /// is `null` once a check has answered or failed; a check that fails leaves the copy unanswered
    /// until it is stale and asked again.</summary>
    private Check Checked(IDmsTarget dms, (string DmsName, string Id) copy)
    {
        Check check;
        using (_lock.EnterScope())
        {
            if (!_checks.TryGetValue(copy, out check!))
            {
                _checks[copy] = check = new Check();
            }
            // Example: a check that answered at 10:00:00 is reused at 10:00:59 and asked again
            // from 10:01:00. A failed check is stamped too, so it is retried only after Fresh.
            if (check.Running is null && (check.At is not { } at || _clock.GetUtcNow() - at >= Fresh))
            {
                // Started inside the lock so Running is set before LookAsync can clear it.
                // Otherwise a fast check could leave a finished task in Running, and the copy
                // would never be asked again.
                check.Running = Task.Run(() => LookAsync(dms, copy, check));
            }
        }
        return check;
    }

    private async Task LookAsync(IDmsTarget dms, (string DmsName, string Id) copy, Check check)
    {
        bool? known;
        try
        {
            // Not the request's token: other requests wait on this check and keep its answer.
            known = await dms.ExistsAsync(copy.DmsName, copy.Id, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not tell whether a filed copy is still there ({ex.GetType().Name}); it stays listed");
            known = null;
        }
        using (_lock.EnterScope())
        {
            check.Known = known;
            check.At = _clock.GetUtcNow();
            check.Running = null;
        }
    }

    /// <summary>One copy's last check: what it said, when, and, while one runs, the task the
    /// next request would be asked to wait for instead of starting another.</summary>
    private sealed class Check
    {
        public bool? Known { get; set; }

        public DateTimeOffset? At { get; set; }

        public Task? Running { get; set; }
    }
}
