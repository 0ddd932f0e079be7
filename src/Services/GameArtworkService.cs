using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Services;

public static class GameArtworkService
{
    /// <summary>
    /// Keyed case-insensitively by Extract's key string; failures are never added, so a game with
    /// no artwork is searched again on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GameArtwork?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp"];
    /// <summary>
    /// Order matters: ArtworkScore gives earlier entries higher scores, so 'library_600x900' scores
    /// 10 and 'icon' scores 1; FindInstalledArtwork also uses these words to choose subfolders.
    /// </summary>
    private static readonly string[] ArtworkMarkers = ["library_600x900", "cover", "poster", "keyart", "capsule", "header", "banner", "hero", "logo", "icon"];

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern uint PrivateExtractIcons(
        string fileName,
        int iconIndex,
        int cxIcon,
        int cyIcon,
        IntPtr[] icons,
        uint[] iconIds,
        uint iconCount,
        uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr icon);

    public static GameArtwork? Extract(GameRecord game)
    {
        string key = $"{game.LaunchTarget}|{game.ExecutablePath}|{game.InstallPath}";

        if (Cache.TryGetValue(key, out GameArtwork? cached))
        {
            return cached;
        }

        // A found file is always preferred to the icon; if that file then fails to decode, Extract
        // returns null without trying the icon.
        string? source = FindSteamArtwork(game) ?? FindInstalledArtwork(game.InstallPath);
        var artwork = source is not null
            ? LoadArtwork(source)
            : ExtractHighResolutionIcon(game.ExecutablePath ?? string.Empty);

        if (artwork is not null)
        {
            Cache.TryAdd(key, artwork);
        }

        return artwork;
    }

    private static string? FindSteamArtwork(GameRecord game)
    {
        Match match = Regex.Match(game.LaunchTarget ?? string.Empty, @"steam://rungameid/(?<id>\d+)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        string appId = match.Groups["id"].Value;

        foreach (string root in SteamRoots())
        {
            string cacheRoot = Path.Combine(root, "appcache", "librarycache");
            if (!Directory.Exists(cacheRoot))
            {
                continue;
            }

            // Checked in this order, so a 600x900 portrait beats a header and a .jpg beats a .png
            // of the same kind.
            string[] directAssets =
            [
                Path.Combine(cacheRoot, $"{appId}_library_600x900.jpg"),
                Path.Combine(cacheRoot, $"{appId}_library_600x900.png"),
                Path.Combine(cacheRoot, $"{appId}_header.jpg"),
                Path.Combine(cacheRoot, $"{appId}_header.png")
            ];

            string? direct = directAssets.FirstOrDefault(File.Exists);
            if (direct is not null)
            {
                return direct;
            }

            string gameFolder = Path.Combine(cacheRoot, appId);
            if (!Directory.Exists(gameFolder))
            {
                continue;
            }

            try
            {
                // Every image at any depth in the per-app folder qualifies, ranked by score then
                // byte size, with no minimum score or size.
                string? best = Directory.EnumerateFiles(gameFolder, "*.*", SearchOption.AllDirectories)
                    .Where(IsImage)
                    .Select(path => new FileInfo(path))
                    .OrderByDescending(file => ArtworkScore(file.Name))
                    .ThenByDescending(file => file.Length)
                    .FirstOrDefault()?.FullName;
                if (best is not null)
                {
                    return best;
                }
            }
            catch
            {
                // A Steam cache folder may be inaccessible. Continue with other roots.
            }
        }

        return null;
    }

    private static string? FindInstalledArtwork(string installPath)
    {
        if (!Directory.Exists(installPath))
        {
            return null;
        }

        try
        {
            // The folder's own files plus up to 100 files from each of the first 20 subfolders
            // whose name has a marker or is 'assets' or 'images'; deeper folders are not searched.
            var candidates = Directory.EnumerateFiles(installPath, "*.*", SearchOption.TopDirectoryOnly).ToList();
            foreach (string folder in Directory.EnumerateDirectories(installPath, "*", SearchOption.TopDirectoryOnly).Take(20))
            {
                string name = Path.GetFileName(folder);
                if (ArtworkMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase)) ||
                    name.Equals("assets", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("images", StringComparison.OrdinalIgnoreCase))
                {
                    candidates.AddRange(Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Take(100));
                }
            }

            return candidates
                .Where(IsImage)
                .Select(path => new FileInfo(path))
                .Where(file => ArtworkScore(file.Name) > 0 && file.Length >= 24 * 1024)
                .OrderByDescending(file => ArtworkScore(file.Name))
                .ThenByDescending(file => file.Length)
                .FirstOrDefault()?.FullName;
        }
        catch
        {
            // Any IO or access error abandons the whole folder rather than returning a partial
            // result.
            return null;
        }
    }

    private static GameArtwork? LoadArtwork(string path)
    {
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the file during EndInit, and Freeze makes the bitmap usable from
            // threads other than the one that built it.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
            bitmap.DecodePixelWidth = 700;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            // The flag is true only when the decoded bitmap is at least 220 by 120 pixels; icon
            // results always pass false.
            return new GameArtwork(bitmap, bitmap.PixelWidth >= 220 && bitmap.PixelHeight >= 120);
        }
        catch
        {
            return null;
        }
    }

    private static GameArtwork? ExtractHighResolutionIcon(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return null;
        }

        var icons = new IntPtr[1];
        var iconIds = new uint[1];
        try
        {
            // Requests one 256x256 image of the first icon; a zero count or null handle falls back
            // to the associated icon.
            uint count = PrivateExtractIcons(executablePath, 0, 256, 256, icons, iconIds, 1, 0);
            if (count == 0 || icons[0] == IntPtr.Zero)
            {
                using var legacyIcon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath);
                if (legacyIcon is null)
                {
                    return null;
                }

                var legacySource = Imaging.CreateBitmapSourceFromHIcon(
                    legacyIcon.Handle,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                legacySource.Freeze();
                return new GameArtwork(legacySource, false);
            }

            var source = Imaging.CreateBitmapSourceFromHIcon(
                icons[0],
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return new GameArtwork(source, false);
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs on every exit path, including the fallback and exceptions, so the extracted
            // handle is always destroyed.
            if (icons[0] != IntPtr.Zero)
            {
                DestroyIcon(icons[0]);
            }
        }
    }

    private static IEnumerable<string> SteamRoots()
    {
        // Default folders under both Program Files locations; the case-insensitive set keeps a
        // registry path that differs only in casing from being searched twice.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam")
        };

        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                using RegistryKey? key = hive.OpenSubKey(@"Software\Valve\Steam");
                string? path = key?.GetValue("SteamPath")?.ToString();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    roots.Add(path);
                }
            }
            catch
            {
                // Registry may be unavailable in restricted sessions.
            }
        }

        return roots;
    }

    private static bool IsImage(string path)
        => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 10 minus the index of the first marker found, or 0; 'header_logo.png' matches
    /// 'header' first and scores 5, not 2.
    /// </summary>
    private static int ArtworkScore(string name)
    {
        for (int i = 0; i < ArtworkMarkers.Length; i++)
        {
            if (name.Contains(ArtworkMarkers[i], StringComparison.OrdinalIgnoreCase))
            {
                return ArtworkMarkers.Length - i;
            }
        }

        return 0;
    }
}
