using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

/// <summary>
/// Here WMI and the registry are unavailable, as on a machine where every query fails.
/// </summary>
public sealed class DeviceServiceTests
{
    [Fact]
    public void ReadGivesAnEmptyListWhenEveryQueryFails() => Assert.Empty(DeviceService.Read());

    [Fact]
    public void ReadSummaryKeepsEachFallbackWhenEveryLookupFails()
    {
        var summary = DeviceService.ReadSummary();

        Assert.Equal(new DeviceSummary("Not reported", "Not reported", "Windows default", "Windows default", 0), summary);
    }
}
