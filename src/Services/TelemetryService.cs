/*
 * One reading is a TelemetrySnapshot that carries its per-drive details as DriveSnapshot entries
 * in Drives; record equality compares fields by value, but Drives only by list reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;

namespace LanveZa.BridaLio.Services;

public sealed record TelemetrySnapshot(
    double CpuLoad,
    double CpuTemperature,
    double CpuClock,
    double GpuLoad,
    double GpuTemperature,
    double GpuClock,
    double MemoryLoad,
    double UsedMemoryGb,
    double TotalMemoryGb,
    double DiskUsedPercent,
    double DiskFreeGb,
    IReadOnlyList<DriveSnapshot> Drives,
    double DownloadMbps,
    double UploadMbps,
    int ProcessCount,
    TimeSpan Uptime,
    string CpuName,
    string GpuName);

/// <summary>
/// Type reuses the System.IO DriveType enum, so drives are classified by the framework's own
/// categories.
/// </summary>
public sealed record DriveSnapshot(string Name, string Label, string Format, DriveType Type, double TotalGb, double FreeGb, double UsedPercent);
/*
 * Builds a periodic health snapshot of the machine on a background task and publishes it through
 * Current and the Updated event. Start launches one sampling loop that opens the sensor library
 * when enabled, records baselines for the delta-based readings once, then calls Update about every
 * second, or every five in background mode. Update merges several sources per value, with later
 * sources overriding earlier ones: sensor library readings first, then the native CPU sampler or
 * system times for CPU load, and GPU engine counters and then nvidia-smi for GPU load. The GPU
 * counters are shared with a periodic refresh task and with Dispose under counterLock.
 */
public sealed class TelemetryService : IDisposable
{
    /// <summary>
    /// Replaced whole on each sample, so readers see one consistent snapshot; until the first
    /// Update it holds zero loads and NaN temperatures.
    /// </summary>
    public TelemetrySnapshot Current { get; private set; } = Empty();
    /// <summary>
    /// Raised on the sampling task's thread pool thread, not the UI thread, after Current is set.
    /// </summary>
    public event EventHandler<TelemetrySnapshot>? Updated;
    private readonly DalnelioAppSettings settings;
    private readonly Computer computer;
    /// <summary>
    /// Guards gpuEngineCounters and its counters, which the loop, the refresh task started every 30
    /// samples, and Dispose all touch.
    /// </summary>
    private readonly object counterLock = new();
    private readonly NativeCpuSampler cpuSampler = new();
    private readonly CancellationTokenSource cancellation = new();
    private Task? samplingTask;
    /// <summary>
    /// Volatile because the caller of SetBackgroundMode writes it while the loop reads it on
    /// another thread.
    /// </summary>
    private volatile bool backgroundMode;
    /// <summary>
    /// Set only after every step of InitializePerformanceCounters succeeds; until then Update skips
    /// the native sampler and GPU counters.
    /// </summary>
    private bool countersPrimed;
    private int sampleNumber;
    private List<GpuCounter> gpuEngineCounters = [];
    /// <summary>
    /// Zero means no baseline yet, and ReadNetworkRate then reports 0 instead of a rate over the
    /// running byte totals.
    /// </summary>
    private long previousReceived, previousSent;
    private DateTime previousNetworkSample = DateTime.UtcNow;
    private bool opened;
    private bool systemTimesPrimed;
    /// <summary>
    /// Last GetSystemTimes totals in 100-nanosecond FILETIME units, kept for the next delta.
    /// </summary>
    private ulong previousIdle, previousKernel, previousUser;
    private string? nvidiaSmiPath;
    private readonly Queue<double> gpuLoadHistory = new();
    /// <summary>
    /// Replaced by the WMI processor name in ReadHardwareNames and used whenever the sensor library
    /// reports no CPU.
    /// </summary>
    private string fallbackCpuName = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Processor";
    private string fallbackGpuName = "GPU";

    public TelemetryService(DalnelioAppSettings settings)
    {
        this.settings = settings;
        // Every sensor group follows the one HardwareSensors setting; when it is off, opened stays
        // false and Update relies on counters and native calls only.
        computer = new Computer
        {
            IsCpuEnabled = settings.HardwareSensors,
            IsGpuEnabled = settings.HardwareSensors,
            IsMemoryEnabled = settings.HardwareSensors,
            IsMotherboardEnabled = settings.HardwareSensors,
            IsStorageEnabled = settings.HardwareSensors,
            IsNetworkEnabled = settings.HardwareSensors
        };
    }

    public void Start()
    {
        // A second call is ignored, so only one loop runs.
        if (samplingTask is not null) return;
        samplingTask = Task.Run(() => SamplingLoopAsync(cancellation.Token));
    }

    /// <summary>
    /// Background mode can turn on only when BackgroundEfficiency is enabled; otherwise the loop
    /// stays at one second.
    /// </summary>
    public void SetBackgroundMode(bool background) => backgroundMode = background && settings.BackgroundEfficiency;

    private async Task SamplingLoopAsync(CancellationToken token)
    {
        // Opening on the sampling task keeps Start from blocking; a failure leaves opened false
        // and the sensor library is skipped for the life of the service.
        if (!opened && settings.HardwareSensors)
        {
            try
            {
                computer.Open();
                opened = true;
            }
            catch { }
        }

        // Runs once before the loop so the first Update already has baselines for every
        // delta-based reading.
        InitializePerformanceCounters();

        while (!token.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            // A failed sample is dropped and Current keeps the previous snapshot.
            try { Update(); }
            catch { }

            var target = backgroundMode ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(1);
            // Example: with the one-second target and an Update taking 300 ms, the delay is 700
            // ms; if Update overran the target, a 25 ms pause is used instead.
            var remaining = target - Stopwatch.GetElapsedTime(started);
            // Cancellation during the wait is the normal stop path used by Dispose.
            try { await Task.Delay(remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(25), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void InitializePerformanceCounters()
    {
        try
        {
            ReadHardwareNames();
            RefreshGpuCounters();
            nvidiaSmiPath = FindNvidiaSmi();

            // The first ReadSystemCpuLoad call only stores its baseline and returns null; the
            // sampler result is discarded.
            ReadSystemCpuLoad();
            cpuSampler.Sample();

            // One reading per GPU counter here means the reads in Update cover a full interval.
            lock (counterLock)
                foreach (var gpu in gpuEngineCounters) TryNext(gpu.Counter);
            countersPrimed = true;
        }
        catch { }
    }

    private void RefreshGpuCounters()
    {
        try
        {
            // Builds a fresh set of per-engine utilization counters and swaps it in; called at
            // start and every 30 samples so newly appearing instances are picked up.
            var category = new PerformanceCounterCategory("GPU Engine");
            var instances = category.GetInstanceNames()
                .Where(name => name.Contains("engtype_", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var fresh = new List<GpuCounter>();

            foreach (var instance in instances)
            {
                // Accepts either of two counter names; instances with neither are skipped.
                var counterName = ReadCounterNames(category, instance)
                    .FirstOrDefault(name => name.Contains("Utilization Percentage", StringComparison.OrdinalIgnoreCase) ||
                                            name.Contains("Porcentaje de uso", StringComparison.OrdinalIgnoreCase));
                // An instance name containing "_phys_0_eng_3_" yields the grouping key "0:3".
                var match = Regex.Match(instance, @"_phys_(?<physical>\d+)_eng_(?<engine>\d+)_", RegexOptions.IgnoreCase);
                if (counterName is null || !match.Success) continue;
                var counter = new PerformanceCounter(category.CategoryName, counterName, instance, true);
                // Primed before it is published, so its first read in Update is not a baseline
                // read.
                TryNext(counter);
                fresh.Add(new GpuCounter($"{match.Groups["physical"].Value}:{match.Groups["engine"].Value}", counter));
            }

            lock (counterLock)
            {
                // Old counters are disposed inside the lock, so Update never reads a disposed one.
                foreach (var old in gpuEngineCounters) old.Counter.Dispose();
                gpuEngineCounters = fresh;
            }
        }
        catch { }
    }

    private void Update()
    {
        // Counts every sample, including failed ones, and drives the 30-sample GPU counter
        // refresh.
        sampleNumber++;
        // NaN temperature means no sensor.
        double cpuLoad = 0, cpuTemp = double.NaN, cpuClock = 0;
        double gpuLoad = 0, gpuTemp = double.NaN, gpuClock = 0;
        string cpuName = fallbackCpuName, gpuName = fallbackGpuName;

        if (opened)
        {
            try
            {
                // Each device and its sub-devices are updated before their sensors are read; with
                // several GPUs the last one listed wins.
                foreach (var hardware in computer.Hardware)
                {
                    hardware.Update();
                    foreach (var child in hardware.SubHardware) child.Update();
                    if (hardware.HardwareType == HardwareType.Cpu)
                    {
                        cpuName = hardware.Name;
                        // Prefers a sensor whose name contains the given text, then any sensor of
                        // that type, then keeps the earlier value.
                        cpuLoad = Sensor(hardware, SensorType.Load, "CPU Total") ?? Sensor(hardware, SensorType.Load) ?? cpuLoad;
                        cpuTemp = Sensor(hardware, SensorType.Temperature, "CPU Package") ?? Sensor(hardware, SensorType.Temperature) ?? cpuTemp;
                        cpuClock = Sensor(hardware, SensorType.Clock, "Core #1") ?? Sensor(hardware, SensorType.Clock) ?? cpuClock;
                    }
                    if (hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
                    {
                        gpuName = hardware.Name;
                        gpuLoad = Sensor(hardware, SensorType.Load, "GPU Core") ?? Sensor(hardware, SensorType.Load) ?? gpuLoad;
                        gpuTemp = Sensor(hardware, SensorType.Temperature, "GPU Core") ?? Sensor(hardware, SensorType.Temperature) ?? gpuTemp;
                        gpuClock = Sensor(hardware, SensorType.Clock, "GPU Core") ?? Sensor(hardware, SensorType.Clock) ?? gpuClock;
                    }
                }
            }
            catch { }
        }

        double? nativeCpuLoad = null;
        if (countersPrimed)
        {
            try
            {
                // The native load outranks both the sensor library and system times, and a
                // positive frequency replaces the clock reading.
                var cpuSample = cpuSampler.Sample();
                nativeCpuLoad = cpuSample.Load;
                if (cpuSample.Frequency is > 0) cpuClock = cpuSample.Frequency.Value;
            }
            catch { }
            try
            {
                // Sums all instances sharing a physical:engine key and reports the busiest engine.
                // Example: two 0:3 instances at 30 and 25 and one 0:0 at 40 give max(55, 40) = 55;
                // no counters give 0, and the result is capped at 100.
                lock (counterLock)
                    gpuLoad = Math.Clamp(gpuEngineCounters.GroupBy(item => item.EngineKey)
                        .Select(group => group.Sum(item => Math.Max(0, TryNext(item.Counter))))
                        .DefaultIfEmpty(0)
                        .Max(), 0, 100);
            }
            catch { }
        }

        // Called every sample, even when unused, so its baseline stays one interval old.
        var windowsCpuLoad = ReadSystemCpuLoad();
        if (nativeCpuLoad is not null) cpuLoad = nativeCpuLoad.Value;
        else if (windowsCpuLoad is not null) cpuLoad = windowsCpuLoad.Value;

        // An nvidia-smi reading overrides both counters and sensors.
        var nvidiaLoad = ReadNvidiaGpuLoad();
        if (nvidiaLoad is not null) gpuLoad = nvidiaLoad.Value;
        gpuLoad = SmoothGpuLoad(gpuLoad);

        // Fire and forget on the thread pool; the swap itself is guarded by counterLock.
        if (sampleNumber % 30 == 0) _ = Task.Run(RefreshGpuCounters);

        var memory = ReadMemory();
        var drives = ReadDrives();
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        // Picks the drive whose root matches the system directory's root, else the first by name;
        // with no drives, both disk values become 0.
        var system = drives.FirstOrDefault(drive => drive.Name.Equals(systemRoot, StringComparison.OrdinalIgnoreCase)) ?? drives.FirstOrDefault();
        var network = ReadNetworkRate();
        // Only the count is kept, and each Process is disposed at once.
        var processes = Process.GetProcesses();
        var processCount = processes.Length;
        foreach (var process in processes) process.Dispose();

        Current = new TelemetrySnapshot(cpuLoad, cpuTemp, cpuClock, gpuLoad, gpuTemp, gpuClock, memory.UsedPercent, memory.UsedGb, memory.TotalGb,
            system?.UsedPercent ?? 0, system?.FreeGb ?? 0, drives, network.Download, network.Upload, processCount,
            TimeSpan.FromMilliseconds(Environment.TickCount64), cpuName, gpuName);
        Updated?.Invoke(this, Current);
    }

    /// <summary>
    /// A failing counter reads as 0, so one broken instance does not abort the sample.
    /// </summary>
    private static float TryNext(PerformanceCounter counter)
    {
        try { return counter.NextValue(); }
        catch { return 0; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(
        out System.Runtime.InteropServices.ComTypes.FILETIME idleTime,
        out System.Runtime.InteropServices.ComTypes.FILETIME kernelTime,
        out System.Runtime.InteropServices.ComTypes.FILETIME userTime);

    private double? ReadSystemCpuLoad()
    {
        // A failed call returns null and Update falls back to other sources.
        if (!GetSystemTimes(out var idleTime, out var kernelTime, out var userTime)) return null;

        var idle = FileTimeToUInt64(idleTime);
        var kernel = FileTimeToUInt64(kernelTime);
        var user = FileTimeToUInt64(userTime);

        if (!systemTimesPrimed)
        {
            previousIdle = idle;
            previousKernel = kernel;
            previousUser = user;
            systemTimesPrimed = true;
            return null;
        }

        // Example: idle grew by 600, kernel by 800 and user by 200 units gives a total of 1000 and
        // a load of (1 − 600/1000) × 100 = 40%.
        var idleDelta = idle - previousIdle;
        var totalDelta = (kernel - previousKernel) + (user - previousUser);
        previousIdle = idle;
        previousKernel = kernel;
        previousUser = user;

        // A zero total between two calls returns null instead of dividing by zero.
        return totalDelta == 0 ? null : Math.Clamp((1d - idleDelta / (double)totalDelta) * 100d, 0, 100);
    }

    private double? ReadNvidiaGpuLoad()
    {
        if (string.IsNullOrWhiteSpace(nvidiaSmiPath)) return null;

        try
        {
            var start = new ProcessStartInfo(nvidiaSmiPath, "--query-gpu=utilization.gpu --format=csv,noheader,nounits")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var process = Process.Start(start);
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEnd();
            // Output is read to the end first, so this only bounds the wait for exit afterwards.
            process.WaitForExit(800);

            var values = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => double.TryParse(line.Trim().TrimEnd('%'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var load) ? load : double.NaN)
                .Where(value => !double.IsNaN(value))
                .ToArray();
            // With several GPUs the busiest is reported; empty or unparsable output gives null.
            return values.Length == 0 ? null : Math.Clamp(values.Max(), 0, 100);
        }
        catch { return null; }
    }

    private double SmoothGpuLoad(double value)
    {
        // Median of the last five clamped values, which drops single spikes. Example: history 10,
        // 90, 20, 15, 30 sorts to 10, 15, 20, 30, 90 and returns 20; with four values 10, 20, 30,
        // 40 index 2 gives 30.
        value = Math.Clamp(value, 0, 100);
        gpuLoadHistory.Enqueue(value);
        while (gpuLoadHistory.Count > 5) gpuLoadHistory.Dequeue();

        var ordered = gpuLoadHistory.OrderBy(item => item).ToArray();
        return ordered[ordered.Length / 2];
    }

    private static string? FindNvidiaSmi()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe")
        };
        // The first existing path wins in the order listed; null disables the nvidia-smi reading.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The casts through uint keep a negative int half from sign-extending. Example: high 1 and low
    /// 5 give 4294967301.
    /// </summary>
    private static ulong FileTimeToUInt64(System.Runtime.InteropServices.ComTypes.FILETIME value) =>
        ((ulong)(uint)value.dwHighDateTime << 32) | (uint)value.dwLowDateTime;

    private void ReadHardwareNames()
    {
        try
        {
            using var cpuSearcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            var cpuName = cpuSearcher.Get().Cast<System.Management.ManagementObject>().FirstOrDefault()?["Name"]?.ToString();
            if (!string.IsNullOrWhiteSpace(cpuName)) fallbackCpuName = cpuName.Trim();
        }
        catch { }

        try
        {
            using var gpuSearcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            var gpuNames = gpuSearcher.Get().Cast<System.Management.ManagementObject>()
                .Select(item => item["Name"]?.ToString())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToArray();
            // Several adapters are joined, such as "A + B".
            if (gpuNames.Length > 0) fallbackGpuName = string.Join(" + ", gpuNames);
        }
        catch { }
    }

    private static IReadOnlyList<string> ReadCounterNames(PerformanceCounterCategory category, string instance)
    {
        // Counters created only to read their names are disposed even if reading fails.
        var counters = category.GetCounters(instance);
        try { return counters.Select(counter => counter.CounterName).ToArray(); }
        finally { foreach (var counter in counters) counter.Dispose(); }
    }

    /// <summary>
    /// Searches the device's own sensors before its sub-devices'; returns null when none match or
    /// the match has no value.
    /// </summary>
    private static double? Sensor(IHardware hardware, SensorType type, string? name = null) =>
        hardware.Sensors.Concat(hardware.SubHardware.SelectMany(item => item.Sensors))
            .FirstOrDefault(sensor => sensor.SensorType == type && (name is null || sensor.Name.Contains(name, StringComparison.OrdinalIgnoreCase)))?.Value;

    private static (double UsedPercent, double UsedGb, double TotalGb) ReadMemory()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        // A failed call or zero total returns zeros instead of dividing by zero.
        if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0) return (0, 0, 0);
        var totalGb = status.TotalPhys / 1024d / 1024 / 1024;
        var availableGb = status.AvailPhys / 1024d / 1024 / 1024;
        // Example: 16 GB total with 4 GB available gives 75% and 12 GB used.
        return ((1 - availableGb / totalGb) * 100, totalGb - availableGb, totalGb);
    }

    /// <summary>
    /// Field order and types must match the native structure, since the call fills it by layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    private static IReadOnlyList<DriveSnapshot> ReadDrives()
    {
        var drives = new List<DriveSnapshot>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // An exception from any drive property skips only that drive.
                if (!drive.IsReady || drive.TotalSize <= 0) continue;
                var totalGb = drive.TotalSize / 1024d / 1024 / 1024;
                var freeGb = drive.AvailableFreeSpace / 1024d / 1024 / 1024;
                drives.Add(new(drive.Name, string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Local Disk" : drive.VolumeLabel,
                    drive.DriveFormat, drive.DriveType, totalGb, freeGb, (1 - freeGb / totalGb) * 100));
            }
            catch { }
        }
        return drives.OrderBy(drive => drive.Name).ToArray();
    }

    private (double Download, double Upload) ReadNetworkRate()
    {
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                                  adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(adapter => adapter.GetIPv4Statistics())
                .ToArray();
            // Totals span all up, non-loopback adapters, so rates cover the whole machine.
            var received = interfaces.Sum(item => item.BytesReceived);
            var sent = interfaces.Sum(item => item.BytesSent);
            var now = DateTime.UtcNow;
            // The 0.1 s floor keeps a very short gap from inflating the rate.
            var seconds = Math.Max((now - previousNetworkSample).TotalSeconds, 0.1);
            // Bytes become megabits per second: 1,250,000 more bytes over 1 s gives 1,250,000 × 8
            // / 1,000,000 = 10.
            var download = previousReceived == 0 ? 0 : (received - previousReceived) * 8d / 1_000_000 / seconds;
            var upload = previousSent == 0 ? 0 : (sent - previousSent) * 8d / 1_000_000 / seconds;
            previousReceived = received;
            previousSent = sent;
            previousNetworkSample = now;
            // A drop in totals, such as an adapter going down, gives a negative delta that is
            // clamped to 0.
            return (Math.Max(0, download), Math.Max(0, upload));
        }
        catch { return (0, 0); }
    }

    public IReadOnlyList<(string Name, int Id, double MemoryMb)> TopProcesses(int count = 8)
    {
        var items = new List<(string Name, int Id, double MemoryMb)>();
        foreach (var process in Process.GetProcesses())
        {
            // Processes that exit or refuse access mid-read are skipped; working set is converted
            // to megabytes.
            try { items.Add((process.ProcessName, process.Id, process.WorkingSet64 / 1024d / 1024)); }
            catch { }
            finally { process.Dispose(); }
        }
        return items.OrderByDescending(item => item.MemoryMb).Take(count).ToArray();
    }

    private static TelemetrySnapshot Empty() => new(0, double.NaN, 0, 0, double.NaN, 0, 0, 0, 0, 0, 0, [], 0, 0, 0,
        TimeSpan.Zero, "Processor", "GPU");

    public void Dispose()
    {
        // Cancels the loop and waits up to two seconds for it before freeing what it uses.
        cancellation.Cancel();
        try { samplingTask?.Wait(TimeSpan.FromSeconds(2)); }
        catch { }
        cpuSampler.Dispose();
        lock (counterLock)
            foreach (var gpu in gpuEngineCounters)
                gpu.Counter.Dispose();
        if (opened)
        {
            try { computer.Close(); }
            catch { }
        }
    }

    /// <summary>
    /// EngineKey holds the "physical:engine" text Update groups by.
    /// </summary>
    private sealed record GpuCounter(string EngineKey, PerformanceCounter Counter);
}
