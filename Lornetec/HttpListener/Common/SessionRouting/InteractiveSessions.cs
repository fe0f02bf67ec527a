/*
 * Lists the Windows sessions that are in the active state by asking the Terminal Services API for
 * every session and keeping only the active ones; off Windows it returns this process's own
 * session from SessionPipe.
 */
using System.Runtime.InteropServices;

namespace Lornetec.HttpListener.Common.SessionRouting;

/// <summary>The sessions someone is signed in to at the moment.</summary>
public static class InteractiveSessions
{
    /// <summary>
    /// The active Windows sessions (WTS). Elsewhere there are no Windows sessions, so the only one
    /// is this process's.
    /// </summary>
    public static IReadOnlyCollection<uint> Current()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [SessionPipe.CurrentSession];
        }

        // A failed enumeration gives an empty list rather than an exception, so callers see no
        // sessions at all.
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out IntPtr sessions, out int count))
        {
            return [];
        }

        try
        {
            List<uint> active = [];
            // Rows lie back to back, so row i starts at i times the marshalled size; on 64-bit a
            // row is 24 bytes, so row 2 starts 48 bytes in.
            int size = Marshal.SizeOf<WtsSessionInfo>();
            for (int i = 0; i < count; i++)
            {
                WtsSessionInfo info = Marshal.PtrToStructure<WtsSessionInfo>(sessions + (i * size));
                if (info.State == WtsActive)
                {
                    active.Add(info.SessionId);
                }
            }

            return active;
        }
        finally
        {
            // The array belongs to the API and is freed here even if a row fails to read; the
            // returned list holds copied ids.
            WTSFreeMemory(sessions);
        }
    }

    private const int WtsActive = 0;

    /// <summary>
    /// Field order and sequential layout must match the native row, or every offset read above is
    /// wrong.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public uint SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
