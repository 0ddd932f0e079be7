/*
 * Drives the community screen: it fills the profile editor from stored settings, publishes the
 * edited profile through the social service, looks up one other user by handle, sends friend
 * requests and lists and accepts incoming ones. The stored settings hold the local copy of the
 * profile, the auth session supplies the user ID, and every success or failure becomes a message
 * passed to the status callback rather than an exception. A chosen photo is shrunk, re-encoded as
 * a JPEG data URI and stored in settings, and it reaches the shared profile only on the next save.
 * The last search result is kept in a field so that Add acts on exactly the profile on screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanveZa.BridaLio.Services;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Views;
public partial class CommunityView : UserControl
{
    private readonly AppSettingsService settings;
    private readonly FirebaseAuthService auth;
    private readonly Action<string> status;
    private readonly DalnelioSocialService social;
    /// <summary>
    /// Set only by Search_Click and read by Add_Click; it stays null until a search succeeds.
    /// </summary>
    private PublicDalnelioProfile? found;
    public CommunityView(AppSettingsService settings, FirebaseAuthService auth, Action<string> status)
    {
        InitializeComponent();
        this.settings = settings; this.auth = auth; this.status = status;
        social = new DalnelioSocialService(auth);
        // Runs on every Loaded event, so the fields are refilled from settings each time the
        // control enters the visual tree.
        Loaded += async (_,_) => { LoadLocal(); await RefreshRequestsAsync(); };
    }
    private void LoadLocal()
    {
        bool spanish = LocalizationService.IsSpanish;
        // The Tag values are the only texts placed there; the boxes' Text comes from settings just
        // below.
        NameBox.Tag = spanish ? "Nombre público" : "Public display name"; HandleBox.Tag = spanish ? "Identificador público" : "Public handle"; BioBox.Tag = spanish ? "Cuéntale a la comunidad sobre tu equipo" : "Tell the community about your setup"; SearchBox.Tag = spanish ? "Buscar por usuario o ID DALNELIO" : "Search by username or DALNELIO ID";
        NameBox.Text = settings.Current.UserName; HandleBox.Text = settings.Current.PublicHandle; BioBox.Text = settings.Current.ProfileBio; DiscoverableToggle.IsChecked = settings.Current.PublicProfileEnabled; HardwareToggle.IsChecked = settings.Current.ShareHardware; AvatarInitial.Text = Initials(NameBox.Text); SetAvatar(AvatarPreview, AvatarInitial, settings.Current.AvatarPath);
    }
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Without a signed-in session there is no user ID to publish under, so the click does
        // nothing.
        var session = auth.Session; if (session is null) return;
        string handle = DalnelioSocialService.NormalizeHandle(HandleBox.Text);
        // The length is checked after normalizing, so the text that counts is the one that would
        // be published.
        if (handle.Length < 3) { status(LocalizationService.IsSpanish ? "El identificador debe tener al menos 3 caracteres" : "The handle must contain at least 3 characters"); return; }
        SaveButton.IsEnabled = false;
        try
        {
            // WMI queries block, so they run off the UI thread; with sharing off, the three fields
            // carry the literal "Private" instead.
            var hardware = HardwareToggle.IsChecked == true ? await Task.Run(ReadHardware) : ("Private", "Private", "Private");
            await social.SaveProfileAsync(new PublicDalnelioProfile(session.UserId, handle, NameBox.Text, BioBox.Text, settings.Current.AvatarPath, hardware.Item1, hardware.Item2, hardware.Item3, settings.Current.ActiveProfile, DiscoverableToggle.IsChecked == true, ""));
            // Settings are written only after the remote save returns, so a failed publish leaves
            // the stored profile unchanged.
            settings.Current.UserName = NameBox.Text.Trim(); settings.Current.PublicHandle = handle; settings.Current.ProfileBio = BioBox.Text.Trim(); settings.Current.PublicProfileEnabled = DiscoverableToggle.IsChecked == true; settings.Current.ShareHardware = HardwareToggle.IsChecked == true; settings.Save(); status(LocalizationService.IsSpanish ? "Perfil público guardado" : "Public profile saved");
        }
        catch { status(LocalizationService.IsSpanish ? "No se pudo guardar el perfil. Comprueba tu conexión e inténtalo de nuevo." : "The profile could not be saved. Check your connection and try again."); }
        finally { SaveButton.IsEnabled = true; }
    }
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            found = await social.FindByHandleAsync(SearchBox.Text);
            // Add stays disabled unless the last search produced a profile, which keeps Add_Click
            // from sending to a stale or empty result.
            AddButton.IsEnabled = found is not null;
            FoundName.Text = found is null ? LocalizationService.IsSpanish ? "No se encontró el perfil" : "Profile not found" : $"{found.DisplayName}  @{found.Handle}  •  {found.PublicId}";
            FoundBio.Text = found?.Bio ?? string.Empty;
            FoundHardware.Text = found is null ? string.Empty : $"CPU: {found.Cpu}\nGPU: {found.Gpu}\nRAM: {found.Ram}\n{(LocalizationService.IsSpanish ? "Perfil" : "Profile")}: {found.ActiveProfile}";
            FoundInitial.Text = Initials(found?.DisplayName ?? string.Empty);
            // An empty string makes SetAvatar fall back to the initials.
            SetAvatar(FoundAvatar, FoundInitial, found?.AvatarData ?? string.Empty);
        }
        catch { status(LocalizationService.IsSpanish ? "No se pudo completar la búsqueda. Comprueba tu conexión." : "The search could not be completed. Check your connection."); }
    }
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (found is null) return;
        try { await social.SendFriendRequestAsync(found); status(LocalizationService.IsSpanish ? "Solicitud enviada" : "Friend request sent"); }
        catch { status(LocalizationService.IsSpanish ? "No se pudo enviar la solicitud" : "The friend request could not be sent"); }
    }
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshRequestsAsync();
    private async Task RefreshRequestsAsync()
    {
        try { RequestsGrid.ItemsSource = await social.ReadIncomingAsync(); }
        catch { status(LocalizationService.IsSpanish ? "No se pudieron actualizar las solicitudes" : "Friend requests could not be refreshed"); }
    }
    private async void Accept_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected, or a row of another type, there is nothing to accept.
        if (RequestsGrid.SelectedItem is not FriendRequestInfo request) return;
        // The list is reloaded after accepting so the grid matches the service's current list of
        // requests.
        try { await social.AcceptAsync(request); await RefreshRequestsAsync(); status(LocalizationService.IsSpanish ? "Solicitud aceptada" : "Friend request accepted"); }
        catch { status(LocalizationService.IsSpanish ? "No se pudo aceptar la solicitud" : "The friend request could not be accepted"); }
    }
    private void ChooseAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp", CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // AvatarPath holds the encoded data URI rather than a file path; it is saved locally
            // at once but published only by Save_Click.
            settings.Current.AvatarPath = EncodeAvatar(dialog.FileName);
            settings.Save();
            SetAvatar(AvatarPreview, AvatarInitial, settings.Current.AvatarPath);
            status(LocalizationService.IsSpanish ? "Foto preparada; guarda el perfil para publicarla" : "Photo prepared; save the profile to publish it");
        }
        catch { status(LocalizationService.IsSpanish ? "No se pudo procesar esa imagen" : "That image could not be processed"); }
    }
    private static string EncodeAvatar(string path)
    {
        using var original = File.OpenRead(path);
        var frame = BitmapDecoder.Create(original, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // The scale fits the longer side within 256 pixels and never enlarges: a 1024×768 image
        // gets 0.25 and becomes 256×192, while a 200×100 image gets 1.0 and is kept as it is.
        double ratio = Math.Min(1.0, 256.0 / Math.Max(frame.PixelWidth, frame.PixelHeight));
        BitmapSource scaled = ratio < 1.0 ? new TransformedBitmap(frame, new ScaleTransform(ratio, ratio)) : frame;
        var encoder = new JpegBitmapEncoder { QualityLevel = 78 };
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        // The size limit applies to the encoded JPEG bytes; the exception is caught in
        // ChooseAvatar_Click and reported there.
        if (memory.Length > 300_000) throw new InvalidOperationException(LocalizationService.IsSpanish ? "La imagen de perfil es demasiado grande." : "Avatar is too large.");
        return "data:image/jpeg;base64," + Convert.ToBase64String(memory.ToArray());
    }
    private static void SetAvatar(Image image, TextBlock initials, string data)
    {
        // Resetting first means that empty, non-image or undecodable data always leaves the
        // initials showing.
        image.Source = null; initials.Visibility = Visibility.Visible;
        if (string.IsNullOrWhiteSpace(data) || !data.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // The base64 payload starts after the first comma; without a comma IndexOf gives -1,
            // the whole string is decoded, and the resulting failure is swallowed below.
            var bytes = Convert.FromBase64String(data[(data.IndexOf(',') + 1)..]);
            using var memory = new MemoryStream(bytes);
            // OnLoad reads the stream fully before it is disposed, and Freeze makes the bitmap
            // immutable.
            var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = memory; bitmap.EndInit(); bitmap.Freeze(); image.Source = bitmap; initials.Visibility = Visibility.Collapsed;
        }
        catch { }
    }
    /// <summary>
    /// Takes the first letter of up to two words, so "ana maria lopez" gives "AM"; a blank name
    /// gives "L".
    /// </summary>
    private static string Initials(string name) => string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0]))) is { Length: >0 } value ? value : "L";
    private static (string Cpu, string Gpu, string Ram) ReadHardware()
    {
        static string? Read(string query, string property)
        {
            // Returns the first non-blank value of the property and null on any query failure, so
            // one failed query does not stop the others.
            try { using var searcher = new ManagementObjectSearcher(query); return searcher.Get().Cast<ManagementObject>().Select(item => item[property]?.ToString()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)); }
            catch { return null; }
        }
        string? cpu = Read("SELECT Name FROM Win32_Processor", "Name"), gpu = Read("SELECT Name FROM Win32_VideoController", "Name"), ram = Read("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem", "TotalVisibleMemorySize");
        // TotalVisibleMemorySize is reported in kilobytes, so 16,777,216 is divided twice by 1024
        // and shown as "16.0 GB".
        return (cpu ?? (LocalizationService.IsSpanish ? "No disponible" : "Unavailable"), gpu ?? (LocalizationService.IsSpanish ? "No disponible" : "Unavailable"), long.TryParse(ram, out long kb) ? $"{kb / 1024.0 / 1024.0:0.0} GB" : LocalizationService.IsSpanish ? "No disponible" : "Unavailable");
    }
}
