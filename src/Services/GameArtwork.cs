using System.Windows.Media;

namespace LanveZa.BridaLio.Services;

/// <summary>Artwork found for a game and whether it is cover art.</summary>
public sealed record GameArtwork(ImageSource Source, bool IsCover);
