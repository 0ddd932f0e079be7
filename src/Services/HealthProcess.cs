/*
 * Immutable value records for a running process's memory use and closability, and for battery and
 * power state.
 */
namespace LanveZa.BridaLio.Services;

public sealed record HealthProcess(
    int Id,
    string Name,
    double MemoryMb,
    string Category,
    bool CanClose);

public sealed record PortableStatus(
    bool HasBattery,
    bool OnAcPower,
    int ChargePercent,
    string State);
