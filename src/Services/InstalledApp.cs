/*
 * Describes an installed program and the leftover folders found for it, with sizes and locations
 * formatted for display.
 */
using System;

namespace LanveZa.BridaLio.Services;

public sealed record InstalledApp(string Id, string Name, string Publisher, string Version, string InstallLocation, string UninstallString, string QuietUninstallString, long EstimatedBytes, string Kind, string PackageFullName = "")
{
    /// <summary>
    /// Zero or negative sizes show a dash. From 1 GiB up the size is shown in GB with two decimals,
    /// otherwise in MB with one, so 1,572,864 bytes shows as 1.5 MB.
    /// </summary>
    public string SizeText => EstimatedBytes <= 0 ? "—" : EstimatedBytes >= 1024L * 1024L * 1024L ? $"{EstimatedBytes / 1024d / 1024d / 1024d:0.00} GB" : $"{EstimatedBytes / 1024d / 1024d:0.0} MB";
    public string LocationText => string.IsNullOrWhiteSpace(InstallLocation) ? "—" : InstallLocation;
}

public sealed class ResidualFolder
{
    public ResidualFolder(string path, long bytes, string kind = "Folder", string confidence = "High", string reason = "Exact app-specific match", bool canDelete = true)
    {
        // Only deletable entries start selected, so undeletable ones are never preselected.
        Path = path; Bytes = bytes; Kind = kind; Confidence = confidence; Reason = reason; CanDelete = canDelete; IsSelected = canDelete;
    }
    public string Path { get; }
    public long Bytes { get; }
    public string Kind { get; }
    public string Confidence { get; }
    public string Reason { get; }
    public bool CanDelete { get; }
    public bool IsSelected { get; set; }
    /// <summary>
    /// Unlike InstalledApp, zero bytes shows as "0.0 MB" rather than a dash.
    /// </summary>
    public string SizeText => Bytes >= 1024L * 1024L * 1024L ? $"{Bytes / 1024d / 1024d / 1024d:0.00} GB" : $"{Bytes / 1024d / 1024d:0.0} MB";
}
