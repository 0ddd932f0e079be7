/*
 * Reads total processor utility and the current processor frequency from Windows' performance
 * data helper (PDH), the figures Task Manager shows. The query is opened on the first Sample, so
 * that call only records the baseline and returns zeros; later calls report the interval since
 * the previous one.
 * A reading Windows cannot give throws, and the caller falls back to its other sources.
 */
using System.Runtime.InteropServices;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// Load is a percentage from 0 to 100; Frequency is in MHz, or null when Windows reports none.
/// </summary>
public readonly record struct CpuSample(double Load, double? Frequency);

public sealed class NativeCpuSampler : IDisposable
{
    private const uint PdhFmtDouble = 0x00000200;
    private const uint PdhFmtNoCap100 = 0x00008000;
    private IntPtr query, utility, frequency, performance;

    public CpuSample Sample()
    {
        if (query == IntPtr.Zero)
        {
            // PDH rates need two collections, so the first call only takes the baseline.
            Open();
            PdhCollectQueryData(query);
            return default;
        }
        if (PdhCollectQueryData(query) != 0) throw new InvalidOperationException("Processor counters could not be collected.");
        var load = Read(utility) ?? throw new InvalidOperationException("Processor utility is not available yet.");
        // Processor Frequency is the nominal clock; % Processor Performance scales it to the clock
        // in effect, above 100 while boosting.
        var nominal = Read(frequency);
        var scale = Read(performance);
        return new(Math.Clamp(load, 0, 100), nominal is > 0 ? nominal * (scale is > 0 ? scale.Value / 100 : 1) : null);
    }

    private void Open()
    {
        if (PdhOpenQuery(null, IntPtr.Zero, out var opened) != 0) throw new InvalidOperationException("Processor counters could not be opened.");
        query = opened;
        // English paths work whatever the display language of Windows is.
        PdhAddEnglishCounter(query, @"\Processor Information(_Total)\% Processor Utility", IntPtr.Zero, out utility);
        PdhAddEnglishCounter(query, @"\Processor Information(_Total)\Processor Frequency", IntPtr.Zero, out frequency);
        PdhAddEnglishCounter(query, @"\Processor Information(_Total)\% Processor Performance", IntPtr.Zero, out performance);
    }

    private static double? Read(IntPtr counter)
    {
        if (counter == IntPtr.Zero) return null;
        return PdhGetFormattedCounterValue(counter, PdhFmtDouble | PdhFmtNoCap100, out _, out var value) == 0 && value.Status <= 1
            ? value.Value
            : null;
    }

    public void Dispose()
    {
        if (query == IntPtr.Zero) return;
        PdhCloseQuery(query);
        query = IntPtr.Zero;
    }

    /// <summary>
    /// PDH_FMT_COUNTERVALUE with the double member of its union, which starts at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CounterValue
    {
        public uint Status;
        public double Value;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, IntPtr userData, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out CounterValue value);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);
}
