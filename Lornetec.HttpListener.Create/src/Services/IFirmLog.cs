namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Where a change is recorded in the firm's own usage log.
/// </summary>
public interface IFirmLog
{
    /// <summary>
    /// Takes one entry per change; NoFirmLog shows an implementation may keep nothing.
    /// </summary>
    void Record(FirmLogEntry entry);
}
