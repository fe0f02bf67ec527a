namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A firm log that records nothing.
/// </summary>
public sealed class NoFirmLog : IFirmLog
{
    /// <summary>
    /// It holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoFirmLog Instance = new();

    /// <summary>
    /// Every entry, null included, is ignored.
    /// </summary>
    public void Record(FirmLogEntry entry)
    {
    }
}
