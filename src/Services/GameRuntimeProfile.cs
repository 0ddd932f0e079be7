namespace LanveZa.BridaLio.Services;

/// <summary>
/// How a game's process runs: its priority class name (Normal, AboveNormal, High), its processor
/// affinity (All), the low-latency timer while it runs and a trim of this app's memory at launch.
/// </summary>
public sealed record GameRuntimeProfile(string Priority, string Affinity, bool LowLatencyTimer, bool TrimDalnelioBeforeLaunch);
