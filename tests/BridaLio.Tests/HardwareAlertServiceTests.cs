/*
 * Feeds repeated telemetry snapshots to HardwareAlertService and records each AlertRaised event.
 * Alerts need several high readings in a row. A lower reading or disabling alerts resets the
 * count, only one alert is raised when several are due, and a cooldown holds back the next one.
 * Settings come from a live AppSettingsService, so tests change thresholds between calls.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class HardwareAlertServiceTests : IDisposable
{
    /// <summary>
    /// A baseline snapshot below every alert threshold. Tests change one field at a time with
    /// with-expressions.
    /// </summary>
    private static readonly TelemetrySnapshot Calm = new(10, 40, 0, 10, 50, 0, 40, 6, 16, 50, 100, [], 0, 0, 100, TimeSpan.Zero, "CPU", "GPU");
    private readonly AppDataFolder folder = new();
    private readonly AppSettingsService settings;
    private readonly HardwareAlertService service;
    private readonly List<HardwareAlert> raised = [];

    public HardwareAlertServiceTests()
    {
        settings = new AppSettingsService();
        service = new HardwareAlertService(settings);
        service.AlertRaised += (_, alert) => raised.Add(alert);
    }

    public void Dispose() => folder.Dispose();

    private void Observe(TelemetrySnapshot snapshot, int times)
    {
        for (var index = 0; index < times; index++) service.Observe(snapshot);
    }

    [Fact]
    public void GpuAlertWinsWhenCpuIsDueTooAndCooldownHoldsTheNext()
    {
        // On the tenth reading the CPU alert is due as well, yet only the GPU alert is raised.
        Observe(Calm with { CpuLoad = 99 }, 7);
        Observe(Calm with { CpuLoad = 99, GpuTemperature = 90 }, 3);

        var alert = Assert.Single(raised);
        Assert.Equal("GPU temperature reached 90 °C. Check cooling and workload.", alert.English);
        Assert.StartsWith("La GPU alcanzó 90 °C", alert.Spanish);

        // Twenty more readings with CPU, GPU and memory all high raise nothing during the
        // cooldown.
        Observe(Calm with { CpuLoad = 99, GpuTemperature = 90, MemoryLoad = 99 }, 20);
        Assert.Single(raised);
    }

    [Fact]
    public void LowerReadingResetsCounterAndZeroGpuReadingNeverCounts()
    {
        // A GPU threshold of 0 would match any reading, but a GPU reading of 0 is still never
        // counted.
        settings.Current.GpuTemperatureAlert = 0;
        var highMemory = Calm with { MemoryLoad = 97, GpuTemperature = 0 };

        Observe(highMemory, 4);
        Observe(Calm with { GpuTemperature = 0 }, 1);
        // Four high, one normal, four high: the normal reading reset the count, so no alert yet.
        Observe(highMemory, 4);
        Assert.Empty(raised);

        Observe(highMemory, 1);
        // A fifth high reading in a row raises the memory alert.
        Assert.Equal("Memory usage reached 97%.", Assert.Single(raised).English);
    }

    [Fact]
    public void DisabledAlertsRaiseNothingAndResetCounters()
    {
        var highMemory = Calm with { MemoryLoad = 97 };
        Observe(highMemory, 4);
        // While alerts are off nothing is raised, and the four earlier readings are forgotten.
        settings.Current.HardwareAlertsEnabled = false;
        Observe(highMemory, 10);
        Assert.Empty(raised);

        settings.Current.HardwareAlertsEnabled = true;
        Observe(highMemory, 4);
        // After turning alerts back on, the count starts from zero, so four readings are still not
        // enough.
        Assert.Empty(raised);
        Observe(highMemory, 1);
        Assert.Single(raised);
    }
}
