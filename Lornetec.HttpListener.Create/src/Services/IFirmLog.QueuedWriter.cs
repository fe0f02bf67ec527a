namespace Lornetec.HttpListener.Create.Services;

// The in-product writer of the firm log. Record queues the entry and returns at
// once; retention and the mirror folder work behind it, never in a reply. Callers
// that must not hold up a reply capture the fields first and hand them here from a
// background task.
public interface IFirmLog
{
    /// <summary>
    /// Returns void, so no result of retention or mirroring reaches the caller through this call.
    /// </summary>
    void Record(FirmLogEntry entry);
}
