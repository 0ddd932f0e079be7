/*
 * Checks which leftover folders the uninstaller offers for an installed app, and what deleting
 * them reports. Leftovers are searched in the install location and in the test's application-data
 * root. A vendor's other products, the application-data root itself, shared vendor folders and
 * generic folder names must not be offered. Items that cannot be deleted are left in place.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class AppUninstallerServiceTests : IDisposable
{
    private readonly AppDataFolder folder = new();

    public void Dispose() => folder.Dispose();

    private static void Write(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    /// <summary>
    /// Builds an app with ID "HKCU\" plus the name, publisher "Vendor" and version "2.1"; only the
    /// name and install location vary between tests.
    /// </summary>
    private static InstalledApp App(string name, string location) =>
        new("HKCU\\" + name, name, "Vendor", "2.1", location, "uninstall.exe", string.Empty, 0, "Desktop");

    [Fact]
    public void InstallFolderAndAppDataLeftoversAreFoundAndDeleted()
    {
        var install = Path.Combine(folder.Root, "Apps", "Vendor", "Widget Studio");
        Write(Path.Combine(install, "bin", "widget.dll"), 1000);
        Write(Path.Combine(install, "readme.txt"), 500);
        // The application-data folder is the test's root, as AppDataFolder sets it.
        Write(Path.Combine(folder.Root, "Widget Studio", "settings.json"), 200);
        Write(Path.Combine(folder.Root, "Vendor", "Other Product", "keep.json"), 10);
        var service = new AppUninstallerService();

        // The name carries "2.1 (x64)", yet the "Widget Studio" folder is still found, so the
        // version and architecture suffix must not block the match. Sizes add up as 1000 + 500 =
        // 1500 for the install folder.
        var found = service.FindResidualFolders(App("Widget Studio 2.1 (x64)", install));

        Assert.Equal([(install, 1500L, "Install folder"), (Path.Combine(folder.Root, "Widget Studio"), 200L, "AppData")],
            found.Select(item => (item.Path, item.Bytes, item.Kind)));
        Assert.All(found, item => Assert.True(item.CanDelete && item.IsSelected));

        var result = service.DeleteResidualFolders(found);

        // Two folders are removed and 1700 bytes counted, which is 1500 from the install folder
        // plus 200 from the AppData folder.
        Assert.Equal(new ResidualCleanupResult(2, 0, 1700), result);
        Assert.False(Directory.Exists(install));
        // Only the matched folder goes; its parent vendor folder and the vendor's other product
        // stay.
        Assert.True(Directory.Exists(Path.Combine(folder.Root, "Apps", "Vendor")));
        Assert.True(File.Exists(Path.Combine(folder.Root, "Vendor", "Other Product", "keep.json")));
        Assert.Empty(service.FindResidualFolders(App("Widget Studio", install)));

        // An install folder with a generic name gives no match on that name.
        var browser = Path.Combine(folder.Root, "Apps", "Vendor", "Browser", "Application");
        Write(Path.Combine(browser, "browser.exe"), 100);
        Write(Path.Combine(folder.Root, "Application", "other.json"), 10);
        // The install folder itself is still offered, but the unrelated Application folder in
        // application data is not.
        Assert.Equal([browser], service.FindResidualFolders(App("Vendor Browser", browser)).Select(item => item.Path));
    }

    [Fact]
    public void UserAndSharedFoldersAreNeverOffered()
    {
        Write(Path.Combine(folder.Root, "Microsoft", "Edge", "state.json"), 100);
        Write(Path.Combine(folder.Root, "Apps", "Microsoft", "tool.exe"), 100);
        var service = new AppUninstallerService();

        // Installed straight into the application-data folder, or into a vendor's shared folder.
        Assert.Empty(service.FindResidualFolders(App("Data Tool", folder.Root)));
        // Installed directly into the application-data root, or named after the vendor's shared
        // folder, gives no candidates at all.
        Assert.Empty(service.FindResidualFolders(App("Microsoft", Path.Combine(folder.Root, "Apps", "Microsoft"))));
    }

    [Fact]
    public void ItemsThatCannotBeDeletedAreLeftAlone()
    {
        var kept = Path.Combine(folder.Root, "Task Folder");
        Write(Path.Combine(kept, "task.xml"), 50);
        var service = new AppUninstallerService();

        // The first item is built with false as its last argument, and the second points at a
        // folder that does not exist. Neither is counted, so the result is 0, 0, 0.
        var result = service.DeleteResidualFolders([new ResidualFolder(kept, 50, "Scheduled task", "Medium", "report", false), new ResidualFolder(Path.Combine(folder.Root, "gone"), 5)]);

        Assert.Equal(new ResidualCleanupResult(0, 0, 0), result);
        Assert.True(Directory.Exists(kept));
    }
}
