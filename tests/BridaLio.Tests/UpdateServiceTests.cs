/*
 * Tests UpdateService against the local online services set up by OnlineServices. A manifest is
 * offered only when its version is newer than CurrentVersion. A download whose SHA-256 doesn't
 * match is refused, and its file is deleted after progress has reached 100.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly OnlineServices online = new();

    public void Dispose() => online.Dispose();

    [Fact]
    public async Task OnlyANewerManifestIsOffered()
    {
        // 99.1 is newer than the running version, so CheckAsync returns the manifest with both
        // note languages.
        online.Server.PublishUpdate("99.1", "DALNELIO-Setup.exe", new byte[] { 1, 2, 3 }, "Faster start.", "Inicio más rápido.");
        var newer = await new UpdateService().CheckAsync();

        // Publishing the running version, in three parts, must give no update.
        online.Server.PublishUpdate(UpdateService.CurrentVersion.ToString(3), "DALNELIO-Setup.exe", new byte[] { 1, 2, 3 });
        var same = await new UpdateService().CheckAsync();

        Assert.Equal("99.1", newer?.Version);
        Assert.Equal("Inicio más rápido.", newer?.NotesEs);
        Assert.Null(same);
    }

    [Fact]
    public async Task DownloadWithDifferentHashIsRefusedAndDeleted()
    {
        online.Server.PublishUpdate("99.2", "DALNELIO-Setup-99.2.exe", new byte[4096]);
        var manifest = await new UpdateService().CheckAsync();
        var reports = new List<double>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new UpdateService().DownloadAndRestartAsync(manifest! with { Sha256 = new string('0', 64) }, new Recorder(reports)));

        Assert.Contains("SHA-256", error.Message);
        // The download itself completes before the hash check fails.
        Assert.Equal(100, reports.Last());
        // The refused installer is removed from the temp update folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DALNELIO-Update", "DALNELIO-Setup-99.2.exe")));
    }

    /// <summary>
    /// Records reports at once, unlike Progress, which posts them later.
    /// </summary>
    private sealed class Recorder(List<double> reports) : IProgress<double>
    {
        public void Report(double value) => reports.Add(value);
    }
}
