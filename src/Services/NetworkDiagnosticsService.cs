/*
 * Measures the connection for the Network page. Twelve ICMP samples to the first reference host
 * give ping, jitter and loss; one ping to each reference DNS resolver picks the fastest; then the
 * default gateway is pinged, a TCP connection to the fastest resolver's HTTPS port is timed, and a
 * DNS query sent straight to that resolver is timed. The reference hosts default to the public
 * resolvers the page names and are read from DALNELIO_REFERENCE_HOSTS (addresses separated by
 * commas); the gateway found on the adapters can be replaced by DALNELIO_GATEWAY. Both let a run
 * stay on this machine. Anything that does not answer is reported as null rather than as a number.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// Samples holds the round-trip times of the answered samples only; Ping and Jitter are null when
/// none answered, and Loss is the percentage of unanswered samples. DnsName is "—" when no
/// resolver answered.
/// </summary>
public sealed record NetworkDiagnosticsResult(
    IReadOnlyList<double> Samples,
    double? Ping,
    double? Jitter,
    double Loss,
    string DnsName,
    double? DnsPing,
    double? GatewayPing,
    double? TcpInternetPing,
    double? DnsLookupTime);

public static class NetworkDiagnosticsService
{
    private const int SampleCount = 12;
    private const int TimeoutMs = 1000;
    private const string DefaultReferenceHosts = "1.1.1.1,8.8.8.8";
    /// <summary>
    /// The name asked of the resolver when the lookup time is measured.
    /// </summary>
    private const string LookupName = "www.microsoft.com";

    public static async Task<NetworkDiagnosticsResult> RunAsync()
    {
        var hosts = ReferenceHosts();
        var samples = new List<double>();
        for (var i = 0; i < SampleCount; i++)
            if (await PingAsync(hosts[0]) is { } time) samples.Add(time);

        double? ping = samples.Count > 0 ? samples.Average() : null;
        // Jitter is the mean change between consecutive answered samples, so 10, 14, 12 gives 3.
        double? jitter = samples.Count > 1 ? samples.Zip(samples.Skip(1), (a, b) => Math.Abs(b - a)).Average() : samples.Count == 1 ? 0 : null;
        var loss = (SampleCount - samples.Count) * 100d / SampleCount;

        string? fastest = null;
        double? dnsPing = null;
        foreach (var host in hosts)
        {
            if (await PingAsync(host) is { } time && (dnsPing is null || time < dnsPing))
            {
                fastest = host;
                dnsPing = time;
            }
        }

        var gateway = Environment.GetEnvironmentVariable("DALNELIO_GATEWAY") is { Length: > 0 } configured ? configured : DefaultGateway();
        double? gatewayPing = gateway is null ? null : await PingAsync(gateway);
        // With no resolver answering ICMP, the TCP and lookup checks still try the first one.
        var resolver = fastest ?? hosts[0];
        return new(samples, ping, jitter, loss, fastest is null ? "—" : ResolverName(fastest), dnsPing,
            gatewayPing, await TcpConnectAsync(resolver, 443), await LookupAsync(resolver));
    }

    private static string[] ReferenceHosts()
    {
        var hosts = (Environment.GetEnvironmentVariable("DALNELIO_REFERENCE_HOSTS") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return hosts.Length > 0 ? hosts : DefaultReferenceHosts.Split(',');
    }

    private static string ResolverName(string host) => host switch
    {
        "1.1.1.1" => "Cloudflare",
        "8.8.8.8" => "Google",
        _ => host
    };

    /// <summary>
    /// The first IPv4 gateway of an adapter that is up, or null.
    /// </summary>
    private static string? DefaultGateway()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(adapter => adapter.GetIPProperties().GatewayAddresses)
                .Select(gateway => gateway.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(System.Net.IPAddress.Any))
                ?.ToString();
        }
        catch (NetworkInformationException) { return null; }
    }

    /// <summary>
    /// The ICMP round trip in milliseconds, or null when no reply came within the timeout.
    /// </summary>
    internal static async Task<double?> PingAsync(string host)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, TimeoutMs);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException) { return null; }
    }

    /// <summary>
    /// The time to open a TCP connection to the host's port, or null when it is refused or times
    /// out.
    /// </summary>
    internal static async Task<double?> TcpConnectAsync(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeoutMs * 2);
            var watch = Stopwatch.StartNew();
            await client.ConnectAsync(host, port, timeout.Token);
            return watch.Elapsed.TotalMilliseconds;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Sends one A-record query for LookupName to the resolver's port 53 and times the reply that
    /// carries the query's ID; null when none comes.
    /// </summary>
    private static async Task<double?> LookupAsync(string resolver)
    {
        try
        {
            var id = (ushort)Random.Shared.Next(ushort.MaxValue);
            // Header: ID, recursion desired, one question; then the name as labels, type A, class IN.
            var query = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in LookupName.Split('.'))
            {
                query.Add((byte)label.Length);
                query.AddRange(Encoding.ASCII.GetBytes(label));
            }
            query.AddRange(new byte[] { 0, 0, 1, 0, 1 });

            using var client = new UdpClient();
            client.Connect(resolver, 53);
            using var timeout = new CancellationTokenSource(TimeoutMs * 2);
            var watch = Stopwatch.StartNew();
            await client.SendAsync(query.ToArray(), timeout.Token);
            while (true)
            {
                var reply = await client.ReceiveAsync(timeout.Token);
                if (reply.Buffer.Length >= 2 && reply.Buffer[0] == (byte)(id >> 8) && reply.Buffer[1] == (byte)id)
                    return watch.Elapsed.TotalMilliseconds;
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException) { return null; }
    }
}
