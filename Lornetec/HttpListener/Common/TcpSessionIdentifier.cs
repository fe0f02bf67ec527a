using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Lornetec.HttpListener.Common;

/// <summary>
/// Finds the Windows session of the process that opened a loopback TCP connection, from the
/// system's TCP table (the connection's owning process) and that process's session.
/// </summary>
public static class TcpSessionIdentifier
{
    /// <summary>
    /// The session of the process whose local end is <paramref name="address"/>:<paramref name="port"/>,
    /// or null when it can't be found (not Windows, not loopback, no such connection).
    /// </summary>
    public static uint? GetSessionIdForConnection(IPAddress address, int port)
    {
        if (!OperatingSystem.IsWindows() || !IPAddress.IsLoopback(address))
        {
            return null;
        }

        uint? pid = address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv4MappedToIPv6
            ? OwnerOf(AfInet6, port, address.GetAddressBytes(), 56, 0, 20, 52)
            : OwnerOf(AfInet, port, address.MapToIPv4().GetAddressBytes(), 24, 4, 8, 20);
        return pid is { } id && ProcessIdToSessionId(id, out uint session) ? session : null;
    }

    // Reads the owner-pid TCP table: each row holds the local address at addressAt, the local port
    // (network order) at portAt and the owning pid at pidAt.
    private static uint? OwnerOf(int family, int port, byte[] address, int rowSize, int addressAt, int portAt, int pidAt)
    {
        int size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TcpTableOwnerPidAll, 0);
        IntPtr table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, false, family, TcpTableOwnerPidAll, 0) != 0)
            {
                return null;
            }

            int rows = Marshal.ReadInt32(table);
            for (int i = 0; i < rows; i++)
            {
                IntPtr row = table + 4 + (i * rowSize);
                int localPort = ((Marshal.ReadByte(row + portAt) << 8) | Marshal.ReadByte(row + portAt + 1));
                if (localPort != port)
                {
                    continue;
                }

                byte[] local = new byte[address.Length];
                Marshal.Copy(row + addressAt, local, 0, local.Length);
                if (local.AsSpan().SequenceEqual(address))
                {
                    return (uint)Marshal.ReadInt32(row + pidAt);
                }
            }

            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;

    [DllImport("iphlpapi.dll")]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
}
