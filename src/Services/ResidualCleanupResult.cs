/*
 * Carries one run's tallies as an immutable, value-compared record.
 */
namespace LanveZa.BridaLio.Services;

/// <summary>
/// Bytes is long, so counts above int.MaxValue still fit.
/// </summary>
public sealed record ResidualCleanupResult(int Removed, int Failed, long Bytes);
