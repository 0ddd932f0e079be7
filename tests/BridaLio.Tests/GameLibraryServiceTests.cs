/*
 * Tests GameLibraryService scanning for Steam, Epic Games and manual entries, together with
 * hiding, executable overrides and merging. Each test builds launcher files under a private
 * AppDataFolder and points ProgramFiles(x86) or ProgramData at them. Dispose puts those variables
 * back. Most checks use a new GameLibraryService, so they prove the state was saved and not just
 * held in memory.
 */
using System.Text.Json;
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class GameLibraryServiceTests : IDisposable
{
    private readonly AppDataFolder folder = new();
    /// <summary>
    /// Saved when the test object is built, before any test changes them, so Dispose can restore
    /// the process-wide values the next test sees.
    /// </summary>
    private readonly string? programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
    private readonly string? programData = Environment.GetEnvironmentVariable("ProgramData");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ProgramFiles(x86)", programFiles);
        Environment.SetEnvironmentVariable("ProgramData", programData);
        folder.Dispose();
    }

    /// <summary>
    /// Lays out Steam under %ProgramFiles(x86)%\Steam, whose libraryfolders.vdf lists a second
    /// library holding one installed game and one manifest whose folder is gone. Returns the
    /// installed game's folder.
    /// </summary>
    private string SteamLibrary()
    {
        // The fake Program Files folder becomes the Steam install root once ProgramFiles(x86)
        // points at it.
        string programs = Path.Combine(folder.Root, "Program Files (x86)");
        string library = Path.Combine(folder.Root, "SteamLibrary");
        Directory.CreateDirectory(Path.Combine(programs, "Steam", "steamapps"));
        // The $$ raw string keeps the VDF's single braces literal, and backslashes are doubled
        // because VDF strings escape them. Library "0" is Steam's own folder with no manifests.
        // Library "1" is the second library.
        File.WriteAllText(Path.Combine(programs, "Steam", "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
                "0" { "path" "{{Path.Combine(programs, "Steam").Replace("\\", "\\\\")}}" }
                "1"
                {
                    "path"  "{{library.Replace("\\", "\\\\")}}"
                    "apps" { "220" "4200000" }
                }
            }
            """);
        string apps = Path.Combine(library, "steamapps");
        string game = Path.Combine(apps, "common", "Half-Life 2");
        Directory.CreateDirectory(game);
        // Half-Life 2's manifest, with tab separators and newlines, matches the folder created
        // above.
        File.WriteAllText(Path.Combine(apps, "appmanifest_220.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"220\"\n\t\"name\"\t\t\"Half-Life 2\"\n\t\"installdir\"\t\t\"Half-Life 2\"\n}\n");
        // Portal's manifest is on one line, and no Portal folder is created, so a scan has to drop
        // it.
        File.WriteAllText(Path.Combine(apps, "appmanifest_400.acf"), "\"AppState\" { \"appid\" \"400\" \"name\" \"Portal\" \"installdir\" \"Portal\" }");
        Environment.SetEnvironmentVariable("ProgramFiles(x86)", programs);
        return game;
    }

    [Fact]
    public void ScanFindsGamesOfEverySteamLibrary()
    {
        string installPath = SteamLibrary();

        // Assert.Single proves the Portal manifest without a folder is skipped and Steam's own
        // library adds nothing.
        GameRecord game = Assert.Single(new GameLibraryService().Scan(), game => game.Launcher == "Steam");

        Assert.Equal("Half-Life 2", game.Name);
        Assert.Equal(installPath, game.InstallPath);
        // Steam games launch by URI from their app id, not by an executable.
        Assert.Equal("steam://rungameid/220", game.LaunchTarget);
        Assert.Equal("Uri", game.LaunchKind);
        Assert.False(game.IsRunning);
    }

    [Fact]
    public void EpicScanSkipsAnUnreadableManifestAndListsTheRest()
    {
        string data = Path.Combine(folder.Root, "ProgramData");
        string manifests = Path.Combine(data, "Epic", "EpicGamesLauncher", "Data", "Manifests");
        Directory.CreateDirectory(manifests);
        // Truncated JSON. The scan must skip this manifest and keep A, C and D.
        File.WriteAllText(Path.Combine(manifests, "B.item"), "{ \"DisplayName\": ");
        foreach (string name in new[] { "A", "C", "D" })
        {
            string install = Path.Combine(folder.Root, "Epic Games", name);
            Directory.CreateDirectory(install);
            File.WriteAllText(Path.Combine(manifests, name + ".item"), JsonSerializer.Serialize(new
            {
                DisplayName = "Game " + name, InstallLocation = install, LaunchExecutable = "Game/Binaries/Win64/Game.exe",
                CatalogNamespace = "ns" + name, CatalogItemId = "item" + name, AppName = "app" + name, AppCategories = new[] { "public", "games" }
            }));
        }
        Environment.SetEnvironmentVariable("ProgramData", data);

        // Sorting by name makes the order of the assertion independent of the order the scan lists
        // files.
        var games = new GameLibraryService().Scan().Where(game => game.Launcher == "Epic Games").OrderBy(game => game.Name).ToList();

        Assert.Equal(["Game A", "Game C", "Game D"], games.Select(game => game.Name));
        GameRecord first = games[0];
        // The manifest's forward-slash LaunchExecutable is joined onto InstallLocation as separate
        // path parts.
        Assert.Equal(Path.Combine(folder.Root, "Epic Games", "A", "Game", "Binaries", "Win64", "Game.exe"), first.ExecutablePath);
        // The launch URI joins namespace, item and app name with colons, encoded as %3A.
        Assert.Equal("com.epicgames.launcher://apps/nsA%3AitemA%3AappA?action=launch&silent=true", first.LaunchTarget);
        Assert.Equal("Uri", first.LaunchKind);
    }

    [Fact]
    public void ManualGameIsKeptThenHiddenAcrossRestarts()
    {
        string exe = Path.Combine(folder.Root, "Games", "Outer Rim", "outerrim.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "MZ");

        var service = new GameLibraryService();
        service.AddManual(exe);
        // A second service instance finds the manual game, so AddManual saves it.
        GameRecord game = Assert.Single(new GameLibraryService().Scan(), game => game.Launcher == "Manual");
        Assert.Equal(exe, game.ExecutablePath);
        // A manual game is named after the executable's file name without its extension.
        Assert.Equal("outerrim", game.Name);

        service.Hide(game);
        // Hiding is also saved: a new instance no longer lists the game.
        Assert.DoesNotContain(new GameLibraryService().Scan(), game => game.ExecutablePath == exe);

        // Adding the same executable again shows it again.
        service.AddManual(exe);
        // Re-adding clears the hidden state saved by Hide.
        Assert.Contains(new GameLibraryService().Scan(), game => game.ExecutablePath == exe);
    }

    [Fact]
    public void ExecutableOverrideReplacesTheResolvedExecutable()
    {
        string installPath = SteamLibrary();
        string real = Path.Combine(installPath, "bin", "hl2.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(real)!);
        File.WriteAllText(real, "MZ game");
        // 4096 bytes makes the uninstaller the largest executable in the folder.
        File.WriteAllText(Path.Combine(installPath, "unins000.exe"), new string('x', 4096));
        string chosen = Path.Combine(installPath, "hl2_dx9.exe");
        File.WriteAllText(chosen, "MZ");

        var service = new GameLibraryService();
        GameRecord game = Assert.Single(service.Scan(), game => game.Launcher == "Steam");
        // The uninstaller is the largest file but never the game.
        Assert.Equal(real, service.ResolveExecutable(game));

        // The override is saved, so the restarted instance below has to pick it up.
        service.SetExecutableOverride(game, chosen);

        var restarted = new GameLibraryService();
        GameRecord updated = Assert.Single(restarted.Scan(), game => game.Launcher == "Steam");
        Assert.Equal(chosen, updated.ExecutablePath);
        // The old record, scanned before the override, still resolves to the chosen file, so
        // ResolveExecutable looks the override up instead of trusting the record's fields.
        Assert.Equal(chosen, restarted.ResolveExecutable(game));
    }

    [Fact]
    public void ManualExecutableOfAFoundGameMergesIntoIt()
    {
        string installPath = SteamLibrary();
        string exe = Path.Combine(installPath, "hl2.exe");
        File.WriteAllText(exe, "MZ");

        var service = new GameLibraryService();
        service.AddManual(exe);

        // Only one record for the folder: the manual executable merges into the Steam game and
        // keeps its Steam launch URI.
        GameRecord game = Assert.Single(service.Scan(), game => game.InstallPath == installPath);
        Assert.Equal("Steam", game.Launcher);
        Assert.Equal("steam://rungameid/220", game.LaunchTarget);
        Assert.Equal(exe, game.ExecutablePath);
    }
}
