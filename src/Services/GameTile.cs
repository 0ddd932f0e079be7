/*
 * Wraps a discovered game record for display, extracting its artwork once at construction and
 * exposing fixed values for binding. Cover art fills its frame and is center-cropped into a square
 * icon, while other artwork is fitted whole. With no artwork, the visibility pair switches to an
 * initials fallback.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// Display wrapper for a discovered game. It is UI-only and does not influence scan
/// classification, launch identity, or persisted settings.
/// </summary>
public sealed class GameTile
{
    public GameTile(GameRecord game)
    {
        Game = game;
        GameArtwork? artwork = GameArtworkService.Extract(game);
        Artwork = artwork?.Source;
        // Cropping needs pixel sizes, so only cover art that is a BitmapSource is cropped; any
        // other source is used uncropped.
        Icon = artwork is { IsCover: true } && artwork.Source is BitmapSource cover ? CropSquare(cover) : artwork?.Source;
        ArtworkStretch = artwork?.IsCover == true ? System.Windows.Media.Stretch.UniformToFill : System.Windows.Media.Stretch.Uniform;
    }

    public GameRecord Game { get; }
    public string Name => Game.Name;
    public string Launcher => Game.Launcher;
    public string State => Game.State;
    public string LaunchKind => Game.LaunchKind;
    public string LaunchLabel => LocalizationService.IsSpanish ? "Iniciar" : "Launch";

    /// <summary>Square icon: cover artwork is center-cropped, other artwork is used as is.</summary>
    public ImageSource? Icon { get; }

    /// <summary>The artwork as extracted, without cropping.</summary>
    public ImageSource? Artwork { get; }
    public System.Windows.Media.Stretch ArtworkStretch { get; }
    public Visibility IconVisibility => Icon == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility FallbackVisibility => Icon == null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// First letters of the first two words, upper-cased: "half life alyx" gives "HL"; a blank name
    /// gives an empty string.
    /// </summary>
    public string Initials => string.Concat(
        Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));

    private static BitmapSource CropSquare(BitmapSource source)
    {
        // The largest centered square: a 1920x1080 cover gives size 1080, x 420, y 0.
        var size = Math.Min(source.PixelWidth, source.PixelHeight);
        var x = (source.PixelWidth - size) / 2;
        var y = (source.PixelHeight - size) / 2;
        var cropped = new CroppedBitmap(source, new Int32Rect(x, y, size, size));
        cropped.Freeze();
        return cropped;
    }
}
