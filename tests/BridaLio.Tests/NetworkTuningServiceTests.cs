/*
 * Checks that restoring an adapter that has no saved backup in a fresh data folder returns -2.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class NetworkTuningServiceTests : IDisposable
{
    private readonly AppDataFolder folder = new();

    public void Dispose() => folder.Dispose();

    [Fact]
    public async Task RestoreWithoutBackupReturnsMinusTwo()
    {
        var adapter = new NetworkAdapterChoice("{00000000-0000-0000-0000-000000000001}", "Ethernet");

        Assert.Equal(-2, await new NetworkTuningService().RestoreAdapterAsync(adapter));
    }
}
