/*
 * Checks that GameLibraryManager raises LibraryChanged once for RefreshAsync and once more for
 * AddAsync, and that the added executable then appears in Games.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class GameLibraryManagerTests : IDisposable
{
    private readonly AppDataFolder folder = new();

    public void Dispose() => folder.Dispose();

    [Fact]
    public async Task AddingAGameRescansAndRaisesLibraryChanged()
    {
        string exe = Path.Combine(folder.Root, "Arcade", "arcade.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "MZ");
        var manager = new GameLibraryManager();
        int changes = 0;
        manager.LibraryChanged += (_, _) => changes++;

        await manager.RefreshAsync();
        await manager.AddAsync(exe);

        // Two changes: one from the first refresh and one from the add, so adding does its own
        // rescan rather than changing the list quietly.
        Assert.Equal(2, changes);
        Assert.Contains(manager.Games, game => game.ExecutablePath == exe);
    }
}
