/*
 * Keeps the wallpaper library, copies of the imported images and videos in the Wallpapers folder
 * of the app's AppData folder, and puts the chosen one on the desktop. An image goes through the
 * Windows wallpaper API with its fit written to the registry first. A video plays in a borderless
 * window placed behind the desktop icons, inside the desktop's WorkerW layer, so it lasts only
 * while the program runs: applying one turns on the start with Windows, and App plays the saved
 * one again at start. The choice is saved in the settings.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// One library file; Kind is "Static" for an image and "Animated" for a video.
/// </summary>
public sealed record WallpaperItem(string Name, string Path, string Kind, string Detail);

public sealed class WallpaperService
{
    private const uint SpiGetDeskWallpaper = 0x0073;
    private const uint SpiSetDeskWallpaper = 0x0014;
    private const uint SpifUpdateIniFile = 0x01;
    private const uint SpifSendChange = 0x02;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif"];
    private static readonly string[] VideoExtensions = [".mp4", ".webm", ".wmv", ".avi", ".mov", ".m4v"];
    private readonly AppSettingsService settings;
    private readonly string library = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio", "Wallpapers");
    /// <summary>
    /// The window playing the animated wallpaper, or null.
    /// </summary>
    private Window? player;

    /// <summary>
    /// Raised with a message for the status line when the animated wallpaper starts, stops or
    /// fails; media failures arrive later than the call that started it.
    /// </summary>
    public event EventHandler<string>? StateChanged;

    public WallpaperService(AppSettingsService settings) => this.settings = settings;

    /// <summary>
    /// The supported files of the library, by name; an empty list before the first import.
    /// </summary>
    public IReadOnlyList<WallpaperItem> ReadLibrary()
    {
        if (!Directory.Exists(library)) return Array.Empty<WallpaperItem>();
        return new DirectoryInfo(library).EnumerateFiles()
            .Where(file => KindOf(file.Extension) is not null)
            .OrderBy(file => file.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(Describe).ToArray();
    }

    /// <summary>
    /// Copies a supported image or video into the library, numbering the name when it is taken,
    /// and returns the copy. Other files are refused with NotSupportedException.
    /// </summary>
    public WallpaperItem Import(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (KindOf(extension) is null) throw new NotSupportedException($"{Path.GetFileName(path)} is not a supported image or video.");
        Directory.CreateDirectory(library);
        var name = Path.GetFileNameWithoutExtension(path);
        var target = Path.Combine(library, name + extension);
        for (var copy = 2; File.Exists(target); copy++) target = Path.Combine(library, $"{name} ({copy}){extension}");
        File.Copy(path, target);
        return Describe(new FileInfo(target));
    }

    /// <summary>
    /// Deletes the library copy; false for a file outside the library or one still in use.
    /// </summary>
    public bool Remove(WallpaperItem item)
    {
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(item.Path)), Path.GetFullPath(library), StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            File.Delete(item.Path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Puts the item on the desktop and saves the choice. An image stops the animated wallpaper
    /// first; a video also turns on the start with Windows (the current user's Run entry), since it
    /// plays only while the program runs.
    /// </summary>
    public void Apply(WallpaperItem item, string fit, bool muted, double volume)
    {
        if (item.Kind == "Animated")
        {
            Play(item.Path, fit, muted, volume);
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (!string.IsNullOrWhiteSpace(Environment.ProcessPath)) run.SetValue("DALNELIO Optimizer", "\"" + Environment.ProcessPath + "\"");
            settings.Current.StartWithWindows = true;
        }
        else
        {
            StopAnimated(false);
            SetStaticWallpaper(item.Path, fit);
        }
        settings.Current.WallpaperPath = item.Path;
        settings.Current.WallpaperKind = item.Kind.ToLowerInvariant();
        settings.Current.WallpaperFit = fit;
        settings.Current.WallpaperMuted = muted;
        settings.Current.WallpaperVolume = volume;
        settings.Save();
    }

    /// <summary>
    /// Plays the saved animated wallpaper again; App calls it at start. Nothing happens when the
    /// saved wallpaper is not animated or its file has left the library.
    /// </summary>
    public void RestoreAnimated()
    {
        var saved = settings.Current;
        if (saved.WallpaperKind != "animated" || !File.Exists(saved.WallpaperPath)) return;
        try { Play(saved.WallpaperPath, saved.WallpaperFit, saved.WallpaperMuted, saved.WallpaperVolume); }
        catch (Exception exception) { StateChanged?.Invoke(this, exception.Message); }
    }

    /// <summary>
    /// Closes the video window and redraws the static wallpaper under it. With forget the saved
    /// animated choice is dropped too, so it is not played at the next start; App passes false
    /// at exit.
    /// </summary>
    public void StopAnimated(bool forget)
    {
        StopPlayer();
        if (forget && settings.Current.WallpaperKind == "animated")
        {
            settings.Current.WallpaperKind = "none";
            settings.Save();
        }
    }

    private static string? KindOf(string extension) =>
        ImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ? "Static"
        : VideoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ? "Animated" : null;

    private static WallpaperItem Describe(FileInfo file)
    {
        var kind = KindOf(file.Extension)!;
        var size = file.Length >= 1024L * 1024L * 1024L ? $"{file.Length / 1024d / 1024d / 1024d:0.00} GB" : $"{file.Length / 1024d / 1024d:0.0} MB";
        var what = kind == "Animated" ? "Animated video, plays behind the desktop icons" : "Static image";
        return new WallpaperItem(Path.GetFileNameWithoutExtension(file.Name), file.FullName, kind, $"{what} • {file.Extension.TrimStart('.').ToUpperInvariant()} • {size}");
    }

    /// <summary>
    /// WallpaperStyle and TileWallpaper under Control Panel\Desktop give the fit Windows uses;
    /// the wallpaper is then set and written to the user profile.
    /// </summary>
    private static void SetStaticWallpaper(string path, string fit)
    {
        var style = fit switch { "fit" => "6", "stretch" => "2", "center" => "0", _ => "10" };
        using (var desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop", true))
        {
            desktop.SetValue("WallpaperStyle", style);
            desktop.SetValue("TileWallpaper", "0");
        }
        if (!SystemParametersInfo(SpiSetDeskWallpaper, 0, new StringBuilder(path), SpifUpdateIniFile | SpifSendChange))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Builds a borderless window with a looping video, makes it a child of the desktop layer
    /// behind the icons and stretches it over the whole virtual screen, in physical pixels.
    /// </summary>
    private void Play(string path, string fit, bool muted, double volume)
    {
        StopPlayer();
        var video = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            IsMuted = muted,
            Volume = volume,
            Stretch = fit switch { "fit" => Stretch.Uniform, "stretch" => Stretch.Fill, "center" => Stretch.None, _ => Stretch.UniformToFill },
            Source = new Uri(path, UriKind.Absolute)
        };
        video.MediaEnded += (_, _) => { video.Position = TimeSpan.Zero; video.Play(); };
        video.MediaFailed += (_, args) => StateChanged?.Invoke(this, "The animated wallpaper could not play: " + args.ErrorException.Message);
        var window = new Window { WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Background = Brushes.Black, Content = video };
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var layer = FindDesktopLayer();
        if (layer == IntPtr.Zero)
        {
            window.Close();
            throw new InvalidOperationException("The desktop layer behind the icons was not found.");
        }
        SetParent(handle, layer);
        window.Show();
        MoveWindow(handle, 0, 0, GetSystemMetrics(SmCxVirtualScreen), GetSystemMetrics(SmCyVirtualScreen), true);
        video.Play();
        player = window;
        StateChanged?.Invoke(this, "Animated wallpaper playing: " + Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// Message 0x052C asks Progman to split off a WorkerW behind the icons. Where the icons
    /// (SHELLDLL_DefView) sit in a top-level WorkerW, the layer is the next top-level WorkerW;
    /// where they stay in Progman (newer Windows 11), it is the WorkerW child of Progman.
    /// </summary>
    private static IntPtr FindDesktopLayer()
    {
        var progman = FindWindow("Progman", null);
        SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out _);
        var layer = IntPtr.Zero;
        EnumWindows((top, _) =>
        {
            if (FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) == IntPtr.Zero) return true;
            layer = top == progman ? FindWindowEx(progman, IntPtr.Zero, "WorkerW", null) : FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
            return false;
        }, IntPtr.Zero);
        return layer;
    }

    /// <summary>
    /// The layer keeps the last video frame until the wallpaper is drawn again, so the current
    /// wallpaper is set once more, without writing the profile.
    /// </summary>
    private void StopPlayer()
    {
        if (player is null) return;
        var window = player;
        player = null;
        // At exit the application has already closed its windows, and its source is gone.
        if (PresentationSource.FromVisual(window) is not null) window.Close();
        var current = new StringBuilder(260);
        if (SystemParametersInfo(SpiGetDeskWallpaper, (uint)current.Capacity, current, 0))
            SystemParametersInfo(SpiSetDeskWallpaper, 0, current, 0);
        StateChanged?.Invoke(this, "Animated wallpaper stopped");
    }

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint parameter, StringBuilder value, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr child, IntPtr parent);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
