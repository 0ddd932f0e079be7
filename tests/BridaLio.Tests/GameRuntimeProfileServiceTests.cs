/*
 * Checks that GameRuntimeProfileService returns a default profile for an unknown executable, keeps
 * a separate profile per executable, and reads the saved profiles back in a new instance after the
 * first one is disposed.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class GameRuntimeProfileServiceTests : IDisposable
{
    private readonly AppDataFolder folder = new();

    public void Dispose() => folder.Dispose();

    [Fact]
    public void ProfileIsSavedPerExecutableAndReadBackAfterRestart()
    {
        string exe = Path.Combine(folder.Root, "Games", "arena.exe");
        using (var service = new GameRuntimeProfileService())
        {
            // An executable with nothing saved gets this default profile.
            Assert.Equal(new GameRuntimeProfile("AboveNormal", "All", false, false), service.Get(exe));
            service.Save(exe, new GameRuntimeProfile("High", "All", true, true));
            service.Save(Path.Combine(folder.Root, "other.exe"), new GameRuntimeProfile("Normal", "All", false, false));
        }

        using var restarted = new GameRuntimeProfileService();
        // The lookup uses the upper-cased path, so matching ignores case, and saving other.exe did
        // not overwrite arena.exe.
        Assert.Equal(new GameRuntimeProfile("High", "All", true, true), restarted.Get(exe.ToUpperInvariant()));
    }
}
