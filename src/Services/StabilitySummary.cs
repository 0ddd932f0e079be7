/*
 * Immutable record summarizing a timed stability stress run with averages, peaks and a text
 * conclusion.
 */
namespace LanveZa.BridaLio.Services;

public sealed record StabilitySummary(
    DateTime StartedAt,
    int Seconds,
    double AverageCpu,
    double PeakCpu,
    double AverageGpu,
    double PeakGpu,
    double PeakMemory,
    double PeakCpuTemperature,
    double PeakGpuTemperature,
    string Conclusion);
