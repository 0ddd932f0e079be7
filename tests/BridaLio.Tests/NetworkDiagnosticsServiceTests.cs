using System.Net;
using System.Net.Sockets;
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class NetworkDiagnosticsServiceTests
{
    [Fact]
    public async Task LoopbackRunGivesNumbersAndNullWhereNothingAnswers()
    {
        Environment.SetEnvironmentVariable("DALNELIO_REFERENCE_HOSTS", "127.0.0.1");
        Environment.SetEnvironmentVariable("DALNELIO_GATEWAY", "127.0.0.1");
        // A resolver on loopback that sends each query back, so its ID matches; nothing listens on
        // the TCP port.
        using var resolver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
        // Echoing the query back returns the same transaction ID, which is enough for the lookup
        // to count as answered.
        var answering = Task.Run(async () =>
        {
            var query = await resolver.ReceiveAsync();
            await resolver.SendAsync(query.Buffer, query.RemoteEndPoint);
        });
        try
        {
            var result = await NetworkDiagnosticsService.RunAsync();

            // Loopback answers every ping, so all 12 samples arrive and loss is 0.
            Assert.Equal(12, result.Samples.Count);
            Assert.Equal(0, result.Loss);
            Assert.NotNull(result.Ping);
            Assert.NotNull(result.Jitter);
            Assert.Equal("127.0.0.1", result.DnsName);
            Assert.NotNull(result.DnsPing);
            Assert.NotNull(result.GatewayPing);
            Assert.NotNull(result.DnsLookupTime);
            // Nothing listens on the TCP port tried, so the TCP ping has no value instead of a
            // number.
            Assert.Null(result.TcpInternetPing);
        }
        finally
        {
            // Cleared in finally so a failed assertion can't leave the overrides for other tests.
            Environment.SetEnvironmentVariable("DALNELIO_REFERENCE_HOSTS", null);
            Environment.SetEnvironmentVariable("DALNELIO_GATEWAY", null);
        }
    }
}
