/*
 * Checks that route diagnostics report a game whose executable isn't running as offline, with a
 * hint to launch it and no samples, even when the record says it is running.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class GameRouteDiagnosticsServiceTests
{
    [Fact]
    public async Task GameThatIsNotRunningIsOfflineWithNoSamples()
    {
        // A unique temp path that is never created, so no process can be running from the
        // executable below.
        var folder = Path.Combine(Path.GetTempPath(), "bridalio-route-" + Guid.NewGuid().ToString("N"));
        // The record still says running, as a library scan from before the game closed would.
        var game = new GameRecord("Absent Game", "Manual", folder, true, Path.Combine(folder, "bridalio-absent-game.exe"));

        var result = await GameRouteDiagnosticsService.RunAsync(game);

        // The result's running state comes from the check itself, not from the record's true flag.
        Assert.False(result.IsRunning);
        Assert.Equal("Absent Game", result.GameName);
        Assert.Equal("Launch the game and connect to a match or online menu, then run the test again.", result.Detail);
        Assert.Empty(result.Samples);
    }
}
