/*
 * Shows or hides the telemetry overlay window. While it is shown, every TelemetryService snapshot
 * is handed to it on the UI thread. The app creates one instance at start, which follows the
 * saved OverlayEnabled setting; AboutView switches it afterwards.
 */
using System.Windows;
using LanveZa.BridaLio.Views;

namespace LanveZa.BridaLio.Services;

public sealed class OverlayService
{
    private readonly TelemetryService telemetry;
    private OverlayWindow? window;

    public OverlayService(TelemetryService telemetry, AppSettingsService settings)
    {
        this.telemetry = telemetry;
        telemetry.Updated += Telemetry_Updated;
        SetEnabled(settings.Current.OverlayEnabled);
    }

    public void SetEnabled(bool enabled)
    {
        if (enabled && window is null)
        {
            window = new OverlayWindow();
            window.Update(telemetry.Current);
            window.Show();
        }
        else if (!enabled && window is not null)
        {
            window.Close();
            window = null;
        }
    }

    /// <summary>
    /// Runs on the telemetry thread; BeginInvoke keeps the sampler from waiting on the UI, and
    /// nothing is queued while the overlay is hidden.
    /// </summary>
    private void Telemetry_Updated(object? sender, TelemetrySnapshot snapshot)
    {
        if (window is null) return;
        Application.Current?.Dispatcher.BeginInvoke(() => window?.Update(snapshot));
    }
}
