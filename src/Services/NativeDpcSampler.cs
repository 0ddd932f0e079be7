/*
 * Measures how much processor time Windows spends in deferred procedure calls and how many
 * interrupts it serves, from the per-processor performance figures ntdll reports (the ones the
 * "% DPC Time" and "Interrupts/sec" counters are built on). The first Sample only records the
 * baseline; each later one reports the interval since the previous call, over all processors.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// DpcPercentage is the share of all processors' time spent in DPCs, from 0 to 100;
/// InterruptsPerSecond is summed over the processors.
/// </summary>
public readonly record struct DpcSample(double DpcPercentage, double InterruptsPerSecond);

public sealed class NativeDpcSampler : IDisposable
{
    private const int SystemProcessorPerformanceInformation = 8;
    /// <summary>
    /// Windows reports the processors of the caller's processor group, at most 64.
    /// </summary>
    private const int MaxProcessors = 64;
    private static readonly int EntrySize = Marshal.SizeOf<ProcessorPerformance>();
    private ProcessorPerformance[]? previous;
    private long previousTimestamp;

    public NativeDpcSampler() => IsAvailable = Read() is not null;

    /// <summary>
    /// Whether Windows answered the per-processor query when the sampler was made.
    /// </summary>
    public bool IsAvailable { get; }

    /// <summary>
    /// Null on the first call, which sets the baseline, and whenever Windows gives no reading or
    /// no processor time has passed.
    /// </summary>
    public DpcSample? Sample()
    {
        var current = Read();
        var timestamp = Stopwatch.GetTimestamp();
        var last = previous;
        var seconds = Stopwatch.GetElapsedTime(previousTimestamp, timestamp).TotalSeconds;
        previous = current;
        previousTimestamp = timestamp;
        if (current is null || last is null || last.Length != current.Length) return null;

        long time = 0, dpc = 0;
        double interrupts = 0;
        for (var i = 0; i < current.Length; i++)
        {
            // Kernel time includes idle, DPC and interrupt time, so kernel plus user time is all of
            // the processor's time in the interval.
            time += current[i].KernelTime + current[i].UserTime - last[i].KernelTime - last[i].UserTime;
            dpc += current[i].DpcTime - last[i].DpcTime;
            // The count is 32 bits and wraps; the unsigned difference stays right across a wrap.
            interrupts += unchecked(current[i].InterruptCount - last[i].InterruptCount);
        }
        return time > 0 && seconds > 0 ? new(Math.Clamp(dpc * 100d / time, 0, 100), interrupts / seconds) : null;
    }

    /// <summary>
    /// Nothing native stays open between samples; the baseline is dropped.
    /// </summary>
    public void Dispose() => previous = null;

    /// <summary>
    /// One entry per processor, or null when Windows refuses the query.
    /// </summary>
    private static ProcessorPerformance[]? Read()
    {
        var entries = new ProcessorPerformance[MaxProcessors];
        if (NtQuerySystemInformation(SystemProcessorPerformanceInformation, entries, entries.Length * EntrySize, out var returned) < 0) return null;
        var count = returned / EntrySize;
        return count > 0 ? entries[..count] : null;
    }

    /// <summary>
    /// SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION; times in 100-nanosecond units. The DPC time,
    /// interrupt time and interrupt count are the members Windows' header names Reserved1 and
    /// Reserved2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPerformance
    {
        public long IdleTime;
        public long KernelTime;
        public long UserTime;
        public long DpcTime;
        public long InterruptTime;
        public uint InterruptCount;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass, [Out] ProcessorPerformance[] information, int length, out int returnLength);
}
