/*
 * Checks that the settings service gives defaults when no file exists, writes settings.json under
 * the program folder, falls back to defaults on an unreadable file, and replaces a blank active
 * profile with "balanced". Each test gets its own temporary application-data folder, which is
 * removed again on Dispose.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class AppSettingsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty folder and no
    /// settings file.
    /// </summary>
    private readonly AppDataFolder folder = new();

    public void Dispose() => folder.Dispose();

    [Fact]
    public void DefaultsWhenNoFileExists()
    {
        var settings = new AppSettingsService().Current;

        Assert.Equal("en", settings.Language);
        Assert.Equal("dashboard", settings.LastPage);
        Assert.True(settings.MinimizeToTray);
        Assert.Equal(85, settings.MemoryCareThresholdPercent);
    }

    [Fact]
    public void SavedValueIsReadBackByNewInstance()
    {
        var first = new AppSettingsService();
        var changed = 0;
        first.Changed += (_, _) => changed++;
        first.Current.Language = "es";
        first.Current.LastPage = "monitor";
        first.Save();

        var second = new AppSettingsService();

        // Two property assignments and one Save gave exactly one Changed event, so setting a
        // property on Current raises nothing by itself.
        Assert.Equal(1, changed);
        Assert.Equal("es", second.Current.Language);
        Assert.Equal("monitor", second.Current.LastPage);
        Assert.True(File.Exists(Path.Combine(folder.Program, "settings.json")));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void UnreadableFileGivesDefaults(string content)
    {
        Directory.CreateDirectory(folder.Program);
        File.WriteAllText(Path.Combine(folder.Program, "settings.json"), content);

        var settings = new AppSettingsService().Current;

        Assert.Equal("balanced", settings.ActiveProfile);
        Assert.Equal("en", settings.Language);
    }

    [Fact]
    public void BlankActiveProfileFallsBackToBalancedAndIsSaved()
    {
        var service = new AppSettingsService();
        service.SetActiveProfile("gaming");
        service.SetActiveProfile("   ");

        Assert.Equal("balanced", service.Current.ActiveProfile);
        // A fresh instance reads the file, so this shows the "balanced" fallback was also written
        // to disk.
        Assert.Equal("balanced", new AppSettingsService().Current.ActiveProfile);
    }
}
