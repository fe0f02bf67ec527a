namespace Lornetec.HttpListener.Create.Services;

// How a flush of the firm log went: done, switched off, the mirror folder out of
// reach, or another flush already under way.
public enum FirmLogFlush
{
    /// <summary>
    /// Done is 0, the default, so an unset result reads as success.
    /// </summary>
    Done,
    Off,
    Unreachable,
    Busy,
}
