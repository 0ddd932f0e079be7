/*
 * Drives the wallpaper library screen. Refresh loads the service's library into the list, and
 * choosing an item previews it as a looping muted video or a downscaled image. The buttons import,
 * apply, remove or stop through WallpaperService. The selected field is the state the handlers
 * share: Refresh and Import use it to pick the same file again after the list is rebuilt. Every
 * message goes out through the status callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio.Views;

public partial class WallpapersView : UserControl, IRefreshable
{
    private readonly WallpaperService service;
    private readonly AppSettingsService settings;
    private readonly Action<string> status;
    /// <summary>
    /// Last chosen library item. It survives Refresh so the rebuilt list can select the same path
    /// again, and Remove clears it before deleting.
    /// </summary>
    private WallpaperItem? selected;

    public WallpapersView(WallpaperService service, AppSettingsService settings, Action<string> status)
    {
        InitializeComponent();
        this.service = service;
        this.settings = settings;
        this.status = status;
        // Dispatcher.Invoke runs the status callback on this control's UI thread, whichever thread
        // raises StateChanged.
        service.StateChanged += (_, value) => Dispatcher.Invoke(() => status(value));
        // Loaded can fire again each time the control rejoins a visual tree, which repeats both
        // the library read and the settings read.
        Loaded += (_, _) => { Refresh(); LoadSettings(); };
    }

    public void Refresh()
    {
        var items = service.ReadLibrary();
        WallpaperList.ItemsSource = items;
        LibraryCount.Text = LocalizationService.IsSpanish ? $"{items.Count} fondos" : $"{items.Count} wallpapers";
        // The match is by path, ignoring case, rather than by object reference. If no item has
        // that path, the selection becomes null.
        if (selected is not null) WallpaperList.SelectedItem = items.FirstOrDefault(item => item.Path.Equals(selected.Path, StringComparison.OrdinalIgnoreCase));
    }

    private void LoadSettings()
    {
        MutedToggle.IsChecked = settings.Current.WallpaperMuted;
        // Settings keep volume as a 0–1 fraction and the slider runs 0–100, so the default 0.25
        // shows as 25. Apply_Click divides by 100 again.
        VolumeSlider.Value = settings.Current.WallpaperVolume * 100;
        foreach (ComboBoxItem item in FitCombo.Items)
        {
            // If no Tag matches the saved fit, the combo keeps its default index 0.
            if (Equals(item.Tag, settings.Current.WallpaperFit)) { FitCombo.SelectedItem = item; return; }
        }
    }

    private void WallpaperList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        selected = WallpaperList.SelectedItem as WallpaperItem;
        ApplyButton.IsEnabled = selected is not null;
        // Both previews are hidden and the old video released first, so clearing the selection
        // leaves nothing playing.
        ImagePreview.Visibility = VideoPreview.Visibility = Visibility.Collapsed;
        VideoPreview.Stop();
        VideoPreview.Source = null;
        if (selected is null) return;
        PreviewTitle.Text = selected.Name;
        PreviewDetail.Text = selected.Detail;
        try
        {
            if (selected.Kind == "Animated")
            {
                // A relative path throws UriFormatException, and the catch below turns it into a
                // status message.
                VideoPreview.Source = new Uri(selected.Path, UriKind.Absolute);
                VideoPreview.Visibility = Visibility.Visible;
                VideoPreview.Play();
            }
            else
            {
                ImagePreview.Source = LoadImagePreview(selected.Path);
                ImagePreview.Visibility = Visibility.Visible;
            }
        }
        catch (Exception exception) { status(exception.Message); }
    }

    private void ImportImage_Click(object sender, RoutedEventArgs e)
        => Import("Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif", LocalizationService.IsSpanish ? "Selecciona una imagen" : "Select an image");
    private void ImportVideo_Click(object sender, RoutedEventArgs e)
        => Import("Animated videos|*.mp4;*.webm;*.wmv;*.avi;*.mov;*.m4v", LocalizationService.IsSpanish ? "Selecciona un video animado" : "Select an animated video");

    private void Import(string filter, string title)
    {
        var dialog = new OpenFileDialog { Filter = filter, Title = title, Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        try
        {
            selected = service.Import(dialog.FileName);
            Refresh();
            // Setting SelectedItem raises SelectionChanged, which previews the new item and
            // enables Apply.
            WallpaperList.SelectedItem = WallpaperList.Items.Cast<WallpaperItem>().FirstOrDefault(item => item.Path == selected.Path);
            status(LocalizationService.IsSpanish ? "Wallpaper importado a la biblioteca local" : "Wallpaper imported into the local library");
        }
        catch (Exception exception) { status(exception.Message); }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (selected is null) return;
        try
        {
            var fit = (FitCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "fill";
            // The slider value becomes a fraction, for example 40 becomes 0.4.
            service.Apply(selected, fit, MutedToggle.IsChecked == true, VolumeSlider.Value / 100);
            status(LocalizationService.IsSpanish ? $"Wallpaper {selected.Name} aplicado y guardado" : $"{selected.Name} wallpaper applied and saved");
        }
        catch (Exception exception) { status(exception.Message); }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (selected is null) return;
        if (MessageBox.Show(LocalizationService.IsSpanish ? "Se eliminará únicamente la copia importada en la biblioteca de DALNELIO. ¿Continuar?" : "Only the imported copy in the DALNELIO library will be deleted. Continue?", "DALNELIO Wallpapers", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Stopping the video and clearing both preview sources drops this view's hold on the file
        // before Remove tries to delete it.
        var item = selected;
        selected = null;
        WallpaperList.SelectedItem = null;
        ApplyButton.IsEnabled = false;
        VideoPreview.Stop();
        VideoPreview.Source = null;
        VideoPreview.Visibility = Visibility.Collapsed;
        ImagePreview.Source = null;
        ImagePreview.Visibility = Visibility.Collapsed;
        // Yielding at Background priority lets the dispatcher process the cleared previews before
        // the deletion runs.
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (service.Remove(item))
        {
            Refresh();
            PreviewTitle.Text = LocalizationService.IsSpanish ? "Selecciona o importa un fondo" : "Select or import a wallpaper";
            PreviewDetail.Text = LocalizationService.IsSpanish ? "La copia se eliminó de la biblioteca local." : "The local library copy was removed.";
            status(LocalizationService.IsSpanish ? "Wallpaper eliminado de la biblioteca" : "Wallpaper removed from library");
        }
        else
        {
            // Restoring the item lets Refresh select it again by path.
            selected = item;
            Refresh();
            status(LocalizationService.IsSpanish ? "No se pudo eliminar el wallpaper; comprueba que ningún reproductor lo esté usando" : "The wallpaper could not be removed; check that no player is using it");
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        service.StopAnimated(true);
        status(LocalizationService.IsSpanish ? "Wallpaper animado detenido" : "Animated wallpaper stopped");
    }
    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void VideoPreview_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Restarting from zero when the media ends makes the preview loop.
        VideoPreview.Position = TimeSpan.Zero;
        VideoPreview.Play();
    }

    private static System.Windows.Media.Imaging.BitmapImage LoadImagePreview(string path)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not kept open and Remove can
        // delete it. Setting only the width to 1400 keeps the aspect ratio while limiting memory.
        // Freeze makes the bitmap immutable.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 1400;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
