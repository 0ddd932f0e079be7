/*
 * Keeps the user's preferences as one DalnelioAppSettings object. The object is loaded from a JSON
 * file under the roaming application-data folder when the service is constructed, and written back
 * whole on each Save. Callers change fields on Current and then call Save, which also raises
 * Changed. The two helper methods follow that same set-then-save pattern.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// The initializers are the defaults for a first run and for any property missing from an older
/// file, since System.Text.Json only sets properties that appear in the JSON.
/// </summary>
public sealed class DalnelioAppSettings
{
    public string UserName { get; set; } = string.Empty;
    public string Language { get; set; } = "en";
    public bool OnboardingComplete { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool RestoreLastPage { get; set; } = true;
    public string LastPage { get; set; } = "dashboard";
    public string ActiveProfile { get; set; } = "balanced";
    public string PcType { get; set; } = "desktop";
    public string OptimizationLevel { get; set; } = "balanced";
    public string DalnelioPowerGamingPlan { get; set; } = string.Empty;
    public string DalnelioPowerBalancedPlan { get; set; } = string.Empty;
    public string DalnelioPowerOfficePlan { get; set; } = string.Empty;
    public bool BackgroundEfficiency { get; set; } = true;
    public bool BackgroundMemoryCare { get; set; } = true;
    public int MemoryCareThresholdPercent { get; set; } = 85;
    public bool HardwareSensors { get; set; } = true;
    public string WallpaperPath { get; set; } = string.Empty;
    public string WallpaperKind { get; set; } = "none";
    public string WallpaperFit { get; set; } = "fill";
    public bool WallpaperMuted { get; set; } = true;
    /// <summary>
    /// A fraction from 0 to 1; the wallpaper view shows it multiplied by 100.
    /// </summary>
    public double WallpaperVolume { get; set; } = 0.25;
    public bool CrashReports { get; set; }
    public bool AutoDetectGameProfiles { get; set; }
    public bool PublicProfileEnabled { get; set; }
    public string PublicHandle { get; set; } = string.Empty;
    public string ProfileBio { get; set; } = string.Empty;
    public string AvatarPath { get; set; } = string.Empty;
    public bool ShareHardware { get; set; }
    public bool HardwareAlertsEnabled { get; set; } = true;
    public int CpuAlertThreshold { get; set; } = 95;
    public int GpuTemperatureAlert { get; set; } = 88;
    public int MemoryAlertThreshold { get; set; } = 95;
    public bool OverlayEnabled { get; set; }
}

public sealed class AppSettingsService
{
    private readonly string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio", "settings.json");
    public DalnelioAppSettings Current { get; private set; } = new();
    public event EventHandler? Changed;
    public AppSettingsService() => Load();

    public void Load()
    {
        try
        {
            // When no file exists the defaults stay in place. A JSON null literal deserializes to
            // null, and that too is replaced with defaults.
            if (File.Exists(filePath)) Current = JsonSerializer.Deserialize<DalnelioAppSettings>(File.ReadAllText(filePath)) ?? new();
        }
        catch { Current = new(); }
    }

    public void Save()
    {
        // Creates the whole folder chain on first save; CreateDirectory does nothing when the
        // folders already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        // Changed fires only after the write succeeds; an exception from WriteAllText reaches the
        // caller and the event is skipped.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetActiveProfile(string profile)
    {
        // A blank or whitespace name falls back to "balanced", matching the default.
        Current.ActiveProfile = string.IsNullOrWhiteSpace(profile) ? "balanced" : profile;
        Save();
    }

    public void ResetOnboarding()
    {
        Current.OnboardingComplete = false;
        Save();
    }
}
