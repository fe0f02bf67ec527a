namespace Lornetec.Ioc;

/// <summary>
/// Holds what must be disposed when the application ends, and disposes it in reverse order of
/// registration.
/// </summary>
public static class IocContainerLifecycleManager
{
    private static readonly Stack<IDisposable> Registered = new();
    private static readonly object SyncRoot = new();

    public static void RegisterForDisposal(IDisposable disposable)
    {
        lock (SyncRoot)
        {
            Registered.Push(disposable);
        }
    }

    public static void Dispose()
    {
        lock (SyncRoot)
        {
            while (Registered.Count > 0)
            {
                Registered.Pop().Dispose();
            }
        }
    }
}
