/*
 * Tests WallpaperService import, listing and removal inside a private AppDataFolder. Each source
 * file is 2048 zero bytes, so the service decides by extension: images are Static, videos
 * Animated, and other types are refused. Import copies files into the library, and Remove deletes
 * only those copies.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class WallpaperServiceTests : IDisposable
{
    private readonly AppDataFolder folder = new();

    public void Dispose() => folder.Dispose();

    private string Source(string name)
    {
        var path = Path.Combine(folder.Root, name);
        // The content is never read as an image or video here; the name alone has to decide the
        // outcome.
        File.WriteAllBytes(path, new byte[2048]);
        return path;
    }

    [Fact]
    public void ImportedImageAndVideoAreListedWithTheirKinds()
    {
        var service = new WallpaperService(new AppSettingsService());

        var image = service.Import(Source("sunset.png"));
        service.Import(Source("waves.mp4"));
        var library = service.ReadLibrary();

        // Imports are copied into the Wallpapers folder under the program's data folder.
        Assert.StartsWith(Path.Combine(folder.Program, "Wallpapers"), image.Path);
        // The library lists names without extensions and gives .png Static and .mp4 Animated.
        Assert.Equal([("sunset", "Static"), ("waves", "Animated")], library.Select(item => (item.Name, item.Kind)));
        Assert.All(library, item => Assert.True(File.Exists(item.Path)));
    }

    [Fact]
    public void SecondImportOfTheSameNameGetsItsOwnCopy()
    {
        var service = new WallpaperService(new AppSettingsService());
        var source = Source("sunset.jpg");

        var first = service.Import(source);
        var second = service.Import(source);

        // Importing the same file twice gives two distinct copies instead of overwriting the
        // first.
        Assert.NotEqual(first.Path, second.Path);
        Assert.Equal(2, service.ReadLibrary().Count);
    }

    [Fact]
    public void RemoveDeletesOnlyTheLibraryCopy()
    {
        var service = new WallpaperService(new AppSettingsService());
        var source = Source("waves.webm");
        var item = service.Import(source);

        Assert.True(service.Remove(item));
        Assert.Empty(service.ReadLibrary());
        // Removing deletes the library copy but leaves the source file.
        Assert.True(File.Exists(source));
        // A file outside the library is never deleted.
        Assert.False(service.Remove(item with { Path = source }));
        Assert.True(File.Exists(source));
    }

    [Fact]
    public void UnsupportedFileIsRefused()
    {
        var service = new WallpaperService(new AppSettingsService());

        Assert.Throws<NotSupportedException>(() => service.Import(Source("notes.txt")));
        // A refused import leaves nothing behind in the library.
        Assert.Empty(service.ReadLibrary());
    }
}
