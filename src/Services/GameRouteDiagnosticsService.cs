/*
 * Probes the routes of a running game for the Network page. It finds the game's processes by the
 * rule the game library marks running games with, reads their established TCP connections from
 * Windows' TCP table (GetExtendedTcpTable, which names each connection's owning process), and
 * measures each remote address with ICMP, falling back to a TCP connect to the remote port when
 * ICMP gets no reply. Windows keeps no remote address for UDP sockets, so a game
 * that talks only UDP shows as running with nothing to measure.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// State is "Measured ICMP", "Measured TCP fallback" or "ICMP blocked" (neither answered, PingMs
/// null).
/// </summary>
public sealed record GameRouteSample(string Endpoint, double? PingMs, string State);

public sealed record GameRouteResult(bool IsRunning, string GameName, string Detail, IReadOnlyList<GameRouteSample> Samples);

public static class GameRouteDiagnosticsService
{
    private const int AfInet = 2;
    private const int TcpTableOwnerPidConnections = 4;
    private const uint EstablishedState = 5;
    private const uint ErrorInsufficientBuffer = 122;

    public static async Task<GameRouteResult> RunAsync(GameRecord game)
    {
        var processes = await Task.Run(() => GameLibraryService.RunningProcessIds(game));
        if (processes.Count == 0)
            return new(false, game.Name, "Launch the game and connect to a match or online menu, then run the test again.", []);
        var endpoints = await Task.Run(() => RemoteEndpoints(processes));
        if (endpoints.Count == 0)
            return new(true, game.Name, "The game is running, but Windows has not exposed a measurable remote endpoint yet.", []);
        var samples = await Task.WhenAll(endpoints.Select(MeasureAsync));
        return new(true, game.Name, "Active remote routes observed for the game.", samples);
    }

    /// <summary>
    /// The distinct remote IPv4 endpoints of the processes' established TCP connections, loopback
    /// left out.
    /// </summary>
    private static List<IPEndPoint> RemoteEndpoints(IReadOnlyList<int> processes)
    {
        var size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidConnections, 0);
        var table = Marshal.AllocHGlobal(size);
        try
        {
            // The table can grow between the size call and the read; the call then reports the
            // size it needs now, so the buffer is made that large and read again.
            uint result;
            while ((result = GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidConnections, 0)) == ErrorInsufficientBuffer)
                table = Marshal.ReAllocHGlobal(table, size);
            if (result != 0) return [];
            // The table is a row count followed by rows of six DWORDs: state, local address and
            // port, remote address and port, owning process ID. Ports are in network byte order.
            var count = Marshal.ReadInt32(table);
            var endpoints = new List<IPEndPoint>();
            for (var i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<TcpRow>(table + 4 + i * Marshal.SizeOf<TcpRow>());
                if (row.State != EstablishedState || !processes.Contains((int)row.OwningPid)) continue;
                var endpoint = new IPEndPoint(new IPAddress(row.RemoteAddress), (int)(((row.RemotePort & 0xFF) << 8) | ((row.RemotePort >> 8) & 0xFF)));
                if (!IPAddress.IsLoopback(endpoint.Address) && !endpoints.Contains(endpoint)) endpoints.Add(endpoint);
            }
            return endpoints;
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    private static async Task<GameRouteSample> MeasureAsync(IPEndPoint endpoint)
    {
        var address = endpoint.Address.ToString();
        if (await NetworkDiagnosticsService.PingAsync(address) is { } ping) return new(endpoint.ToString(), ping, "Measured ICMP");
        if (await NetworkDiagnosticsService.TcpConnectAsync(address, endpoint.Port) is { } connect) return new(endpoint.ToString(), connect, "Measured TCP fallback");
        return new(endpoint.ToString(), null, "ICMP blocked");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TcpRow
    {
        public uint State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
        public uint OwningPid;
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
}
