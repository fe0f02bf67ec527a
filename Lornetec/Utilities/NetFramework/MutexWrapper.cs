namespace Lornetec.Utilities.NetFramework;

/// <summary>
/// A named mutex this process holds; disposing releases it.
/// </summary>
public sealed class MutexWrapper : IDisposable
{
    private readonly Mutex _mutex;

    private MutexWrapper(Mutex mutex)
    {
        _mutex = mutex;
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for the named mutex; on success sets
    /// <paramref name="mutex"/> to the held mutex. A mutex abandoned by a dead holder counts as
    /// acquired.
    /// </summary>
    public static bool TryAcquire(string name, TimeSpan timeout, ref MutexWrapper? mutex)
    {
        var candidate = new Mutex(false, name);
        bool acquired;
        try
        {
            acquired = candidate.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }

        if (!acquired)
        {
            candidate.Dispose();
            return false;
        }

        mutex = new MutexWrapper(candidate);
        return true;
    }

    public void Dispose()
    {
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
