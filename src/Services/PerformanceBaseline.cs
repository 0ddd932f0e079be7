/*
 * Immutable records for a performance snapshot taken before tuning, and for how capturing it went.
 */
namespace LanveZa.BridaLio.Services;

public sealed record PerformanceBaseline(
    DateTime CapturedAt,
    double Cpu,
    double Gpu,
    double Memory,
    double CpuTemperature,
    double GpuTemperature,
    double DownloadMbps,
    double UploadMbps,
    int Processes,
    string PowerPlan);

/// <summary>
/// Pairs the snapshot with flags for admin rights, counter availability and fallback use.
/// </summary>
public sealed record BaselineCaptureResult(
    PerformanceBaseline Baseline,
    bool IsAdministrator,
    bool CountersAvailable,
    bool UsedFallback);
