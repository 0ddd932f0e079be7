/*
 * Shows an update prompt in Spanish or English from a manifest and, on confirmation, passes it to
 * the update service to download and restart, with a bar tracking progress. Both buttons stay
 * disabled meanwhile; success sets the flag and shuts the whole application down, while failure
 * shows the message and restores the buttons.
 */
using System.Windows;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio;

public partial class UpdateWindow : Window
{
    private readonly UpdateManifest manifest;
    private readonly bool spanish;
    private readonly UpdateService updates = new();
    /// <summary>
    /// True only after the download call returned without throwing; it stays false after Later or a
    /// failure.
    /// </summary>
    public bool UpdateStarted { get; private set; }

    public UpdateWindow(UpdateManifest manifest, bool spanish)
    {
        InitializeComponent();
        this.manifest = manifest;
        this.spanish = spanish;
        VersionText.Text = spanish ? $"Versión {manifest.Version} · descarga verificada" : $"Version {manifest.Version} · verified download";
        TitleText.Text = spanish ? "Hay una nueva versión lista." : "A new version is ready.";
        NotesText.Text = spanish ? manifest.NotesEs : manifest.NotesEn;
        LaterButton.Content = spanish ? "Después" : "Later";
        UpdateButton.Content = spanish ? "Actualizar ahora" : "Update now";
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = LaterButton.IsEnabled = false;
        DownloadProgress.Visibility = Visibility.Visible;
        StatusText.Text = spanish ? "Descargando y verificando…" : "Downloading and verifying…";
        try
        {
            // Created on the UI thread, so Progress<T> posts each report back to that thread and
            // the bar can be set directly.
            var progress = new Progress<double>(value => DownloadProgress.Value = value);
            await updates.DownloadAndRestartAsync(manifest, progress);
            StatusText.Text = spanish ? "Actualización lista. DALNELIO se reiniciará." : "Update ready. DALNELIO will restart.";
            UpdateStarted = true;
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            StatusText.Text = spanish ? $"No se pudo actualizar: {ex.Message}" : $"Update failed: {ex.Message}";
            UpdateButton.IsEnabled = LaterButton.IsEnabled = true;
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}
