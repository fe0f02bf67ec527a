namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The one lock the engine draws behind. It is its own class so that every place that draws shares
/// the lock, not the renderer.
/// </summary>
internal static class DocxLayoutGate
{
    /// <summary>
    /// Starts with one slot and holds at most one, so a second drawer waits.
    /// </summary>
    public static readonly SemaphoreSlim One = new(1, 1);
}
