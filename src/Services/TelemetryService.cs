/*
 * One reading is a TelemetrySnapshot that carries its per-drive details as DriveSnapshot entries
 * in Drives; record equality compares fields by value, but Drives only by list reference.
 */
using System;
using System.Collections.Generic;
using System.IO;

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
