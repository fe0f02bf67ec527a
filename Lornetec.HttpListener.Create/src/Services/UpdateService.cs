namespace Lornetec.HttpListener.Create.Services;

/// <summary>Checks for a newer build and fetches it, keeping the status the updates page is rendered from.</summary>
public sealed class UpdateService : IDisposable
{
    private readonly IUpdateFeed _feed;
    private readonly Func<bool> _allowed;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>How long a checked result is good for before a check asks the feed again.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    private UpdateStatus _status;

    public UpdateService(IUpdateFeed feed, Func<bool> allowed, TimeProvider? clock = null)
    {
        _feed = feed;
        _allowed = allowed;
        _clock = clock ?? TimeProvider.System;
        _status = Resting();
    }

    public UpdateStatus Status => _status;

    /// <summary>Raised whenever the status changes. <see cref="Status"/> is the read side.</summary>
    public event Action<UpdateStatus>? Changed;

    /// <summary>Whether a result has never been checked, or was checked long enough ago that asking is worth the request again.</summary>
    public bool Due
    {
        get
        {
            switch (_status.Stage)
            {
                case UpdateStage.Idle:
                case UpdateStage.UpToDate:
                case UpdateStage.Ready:
                case UpdateStage.Failed:
                    // A missing CheckedAt counts as due. Failed waits out the same CheckEvery, so
                    // a failing feed is asked at most once a day.
                    return _status.CheckedAt is not { } at || _clock.GetUtcNow() - at >= CheckEvery;

                default:
                    // Checking and Downloading are never due, so a running check is not repeated.
                    // Nor are the stages in which this build cannot update.
                    return false;
            }
        }
    }

    /// <summary>Looks for a newer build and, when there is one, fetches it. One check runs at a time; a result that is not yet <see cref="Due"/> is
    /// answered from the current status without asking again.</summary>
    public async Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Answered without the semaphore, so a caller that only reads the status does not queue
        // behind a running download.
        if (!Due)
        {
            return _status;
        }

        // This wait sits outside the try. If it is cancelled, nothing was taken, so nothing is
        // released.
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Re-checked now that it is held - while the caller was waiting another check may already have answered.
            if (!Due)
            {
                return _status;
            }

            // Once Checking is set, Due is false for callers that read it without the semaphore.
            Set(new UpdateStatus(UpdateStage.Checking));

            try
            {
                var version = await _feed.FindNewerAsync(cancellationToken).ConfigureAwait(false);

                if (version is not null)
                {
                    Set(new UpdateStatus(UpdateStage.Downloading, AvailableVersion: version, CheckedAt: _clock.GetUtcNow(),
                        Notes: _feed.Notes));

                    // "with" keeps the version, notes and time; only Progress changes, held
                    // between 0 and 100.
                    await _feed.DownloadAsync(percent => Set(_status with { Progress = Math.Clamp(percent, 0, 100) }), cancellationToken).ConfigureAwait(false);

                    return Set(new UpdateStatus(UpdateStage.Ready, AvailableVersion: version, CheckedAt: _clock.GetUtcNow(),
                        Notes: _feed.Notes));
                }

                return Set(new UpdateStatus(UpdateStage.UpToDate, CheckedAt: _clock.GetUtcNow()));
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, ends as Failed with a time, so the next
                // attempt waits for CheckEvery.
                return Set(new UpdateStatus(UpdateStage.Failed, CheckedAt: _clock.GetUtcNow(), Problem: ex.Message));
            }
        }
        finally
        {
            _one.Release();
        }
    }

    public void Dispose()
    {
        _one.Dispose();
    }

    private UpdateStatus Resting()
    {
        // Organisation deployment takes precedence over the allowed setting, and that setting over
        // the feed's own ability to update.
        if (_feed.DeployedByOrganisation)
        {
            return new UpdateStatus(UpdateStage.Managed, PerUserCopy: _feed.PerUserCopy);
        }

        if (!_allowed())
        {
            return new UpdateStatus(UpdateStage.Off);
        }

        return _feed.CanUpdate ? new UpdateStatus(UpdateStage.Idle) : new UpdateStatus(UpdateStage.NotInstalled);
    }

    private UpdateStatus Set(UpdateStatus status)
    {
        _status = status;
        // Handlers run synchronously on the caller's thread, and during a check they run while the
        // semaphore is held.
        Changed?.Invoke(status);

        return status;
    }
}
