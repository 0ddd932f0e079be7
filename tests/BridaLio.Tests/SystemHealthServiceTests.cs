/*
 * Tests SystemHealthService: baselines saved and loaded across instances, out-of-range readings
 * clamped, corrupt files ignored, report export with missing temperatures, and the order of
 * monitor conclusions. Each test has its own AppDataFolder, so baseline and report files never
 * carry over between tests.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class SystemHealthServiceTests : IDisposable
{
    private static readonly TelemetrySnapshot Calm = new(10, 50, 0, 10, 50, 0, 40, 6, 16, 50, 100, [], 1, 1, 100, TimeSpan.Zero, "CPU", "GPU");
    private readonly AppDataFolder folder = new();

    public void Dispose() => folder.Dispose();

    [Fact]
    public async Task CapturedBaselineIsNormalizedAndLoadedBack()
    {
        // No baseline file exists yet, so loading gives null.
        Assert.Null(new SystemHealthService().LoadBaseline());
        var outOfRange = Calm with
        {
            CpuLoad = 140, GpuLoad = -3, MemoryLoad = double.NaN, CpuTemperature = double.NaN,
            GpuTemperature = double.PositiveInfinity, DownloadMbps = -5, UploadMbps = double.NaN, ProcessCount = -1
        };

        // The snapshot is full of out-of-range values, and the result says the fallback path was
        // used.
        var result = await new SystemHealthService().CaptureSafeAsync(outOfRange);
        var loaded = new SystemHealthService().LoadBaseline();

        Assert.True(result.UsedFallback);
        Assert.NotNull(loaded);
        // CPU 140 is clamped to 100, GPU -3 to 0, and NaN memory becomes 0.
        Assert.Equal((100d, 0d, 0d), (loaded.Cpu, loaded.Gpu, loaded.Memory));
        Assert.Equal((0d, 0d), (loaded.CpuTemperature, loaded.GpuTemperature));
        // Negative and NaN rates become 0, and a process count of -1 becomes 0.
        Assert.Equal((0d, 0d, 0), (loaded.DownloadMbps, loaded.UploadMbps, loaded.Processes));
        // The saved timestamp survives the round trip through the file.
        Assert.Equal(result.Baseline.CapturedAt, loaded.CapturedAt);
    }

    [Fact]
    public void CorruptBaselineLoadsAsNone()
    {
        Directory.CreateDirectory(folder.Program);
        File.WriteAllText(Path.Combine(folder.Program, "performance-baseline.json"), "{ broken");

        // Unparsable JSON loads as no baseline instead of throwing.
        Assert.Null(new SystemHealthService().LoadBaseline());
    }

    [Fact]
    public void ReportIsExportedWhenTemperaturesAreMissing()
    {
        // The report goes to Documents, which .NET takes from XDG_DOCUMENTS_DIR here.
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", folder.Root);
        try
        {
            // No history, a new RollbackService and null for the last argument: only the snapshot
            // goes into the report.
            var path = new SystemHealthService().ExportReport(Calm with { CpuTemperature = double.NaN }, [], new RollbackService(), null);

            Assert.StartsWith(folder.Root, path);
            // The NaN temperature is written as the JSON string "NaN" rather than failing
            // serialization.
            Assert.Contains("\"NaN\"", File.ReadAllText(path));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null); }
    }

    [Fact]
    public async Task MonitorConclusionFollowsItsPriorityOrder()
    {
        // Hardware sensors are off, so the snapshot each capture reads is the one set below.
        using var telemetry = new TelemetryService(new DalnelioAppSettings { HardwareSensors = false });
        var health = new SystemHealthService();
        async Task<StabilitySummary> Capture(TelemetrySnapshot snapshot)
        {
            // Current is set through reflection so the one-second monitor reads exactly this
            // snapshot.
            typeof(TelemetryService).GetProperty(nameof(TelemetryService.Current))!.SetValue(telemetry, snapshot);
            return await health.MonitorAsync(telemetry, 1, null, CancellationToken.None);
        }

        // Each capture removes the top cause from the one before it: memory, then CPU heat, then
        // GPU heat, then CPU load, then calm.
        var memory = await Capture(Calm with { MemoryLoad = 96, CpuTemperature = 92, GpuTemperature = 90, CpuLoad = 99 });
        var cpuHeat = await Capture(Calm with { CpuTemperature = 92, GpuTemperature = 90, CpuLoad = 99 });
        var gpuHeat = await Capture(Calm with { CpuTemperature = double.NaN, GpuTemperature = 90, CpuLoad = 99 });
        var load = await Capture(Calm with { CpuLoad = 99 });
        var calm = await Capture(Calm);

        Assert.Equal("Memory pressure was the clearest limit.", memory.Conclusion);
        Assert.Equal("CPU temperature reached a range that deserves a cooling check.", cpuHeat.Conclusion);
        Assert.Equal("GPU temperature reached a range that deserves a cooling check.", gpuHeat.Conclusion);
        // A missing CPU temperature stays NaN in the peak and isn't read as zero.
        Assert.True(double.IsNaN(gpuHeat.PeakCpuTemperature));
        Assert.Equal("The processor reached saturation during the capture.", load.Conclusion);
        Assert.Equal("No obvious saturation was observed during this capture.", calm.Conclusion);
        // With one second of the same snapshot, average and peak CPU are both 99.
        Assert.Equal((99d, 99d, 1), (load.AverageCpu, load.PeakCpu, load.Seconds));
    }
}
