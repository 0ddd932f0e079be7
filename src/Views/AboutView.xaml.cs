/*
 * Mirrors the overlay and alert toggles and the three alert thresholds from the settings service
 * into controls, and writes every user change straight back with Save. Each Loaded event reloads
 * the values and texts. The loading flag mutes the change events that those programmatic
 * assignments raise, so reloading neither re-saves nor toggles the overlay. Texts follow
 * LocalizationService.IsSpanish, and RefreshLanguage reapplies them after a switch. Link buttons
 * open whatever string sits in their Tag through the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio.Views;

public partial class AboutView : UserControl
{
    private readonly AppSettingsService settings;
    private readonly OverlayService overlay;
    private readonly Action<string> status;
    /// <summary>
    /// Starts true so no handler writes settings before the first LoadValues has filled the
    /// controls.
    /// </summary>
    private bool loading = true;

    public AboutView(AppSettingsService settings, OverlayService overlay, Action<string> status)
    {
        InitializeComponent();
        this.settings = settings;
        this.overlay = overlay;
        this.status = status;
        // Loaded can fire again whenever the view re-enters the visual tree, so values are re-read
        // from settings each time.
        Loaded += (_, _) => { LoadValues(); ApplyLanguage(); };
    }

    private void LoadValues()
    {
        loading = true;
        OverlayToggle.IsChecked = settings.Current.OverlayEnabled;
        AlertsToggle.IsChecked = settings.Current.HardwareAlertsEnabled;
        Select(CpuThreshold, settings.Current.CpuAlertThreshold);
        Select(GpuThreshold, settings.Current.GpuTemperatureAlert);
        Select(RamThreshold, settings.Current.MemoryAlertThreshold);
        loading = false;
    }

    /// <summary>
    /// Compares each item's text with the number's text, so a GPU value of 88 selects the third
    /// item. A value not in the list, such as 87, shows the first item (80) without changing the
    /// setting, since loading is still true. The next edit to any threshold then saves 80.
    /// </summary>
    private static void Select(ComboBox box, int value)
    {
        foreach (ComboBoxItem item in box.Items)
            if (item.Content?.ToString() == value.ToString()) { box.SelectedItem = item; return; }
        box.SelectedIndex = 0;
    }

    private void Overlay_Changed(object sender, RoutedEventArgs e)
    {
        if (loading) return;
        // IsChecked is nullable; comparing it with true turns an indeterminate state into false.
        settings.Current.OverlayEnabled = OverlayToggle.IsChecked == true;
        settings.Save();
        // The overlay is switched only after the new value is saved, and it uses that saved value.
        overlay.SetEnabled(settings.Current.OverlayEnabled);
        status(LocalizationService.IsSpanish ? "Preferencia del overlay guardada" : "Overlay preference saved");
    }

    private void Alerts_Changed(object sender, RoutedEventArgs e)
    {
        if (loading) return;
        settings.Current.HardwareAlertsEnabled = AlertsToggle.IsChecked == true;
        settings.Save();
        status(LocalizationService.IsSpanish ? "Preferencia de alertas guardada" : "Alert preference saved");
    }

    /// <summary>
    /// All three combo boxes share this handler, and it rewrites all three settings from their
    /// current selections on any change.
    /// </summary>
    private void Threshold_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (loading) return;
        settings.Current.CpuAlertThreshold = Value(CpuThreshold, 95);
        settings.Current.GpuTemperatureAlert = Value(GpuThreshold, 88);
        settings.Current.MemoryAlertThreshold = Value(RamThreshold, 95);
        settings.Save();
    }

    /// <summary>
    /// Yields the selected item's number, for example 85. A missing selection or unparsable text
    /// yields the fallback, which is 95, 88 or 95 at the call sites.
    /// </summary>
    private static int Value(ComboBox box, int fallback) =>
        int.TryParse((box.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var value) ? value : fallback;

    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
        // Proceeds only for a Button whose Tag is a string. UseShellExecute is needed on .NET 8 so
        // the shell opens the address with its default handler instead of treating it as an
        // executable.
        if (sender is Button { Tag: string url })
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Reapplies texts only; toggles and thresholds keep their current state.
    /// </summary>
    public void RefreshLanguage() => ApplyLanguage();

    private void ApplyLanguage()
    {
        var spanish = LocalizationService.IsSpanish;
        TitleText.Text = spanish ? "Acerca de DALNELIO" : "About DALNELIO";
        IntroText.Text = spanish
            ? "Tecnología propia de LanveZa, construida con mediciones reales y cambios reversibles."
            : "Technology built by LanveZa with real measurements and reversible changes.";
        VersionLabel.Text = spanish ? "VERSIÓN" : "VERSION";
        ChannelText.Text = spanish ? "Canal estable • Windows x64" : "Stable channel • Windows x64";
        AccountLabel.Text = spanish ? "CUENTA" : "ACCOUNT";
        AccountTitle.Text = spanish ? "Cuenta DALNELIO" : "DALNELIO Account";
        AccountDetail.Text = spanish ? "Consulta tu acceso en Configuración" : "Check your access in Settings";
        ShortcutLabel.Text = spanish ? "ATAJO" : "SHORTCUT";
        ShortcutText.Text = spanish ? "Mostrar u ocultar overlay" : "Show or hide the overlay";
        ControlTitle.Text = spanish ? "CONTROL Y ALERTAS" : "CONTROL & ALERTS";
        OverlayTitle.Text = spanish
            ? "Overlay externo de bajo impacto"
            : "Low-impact external overlay";
        OverlayDetail.Text = spanish
            ? "Telemetría visible sin inyectarse dentro del juego."
            : "Visible telemetry without injecting into the game.";
        AlertsTitle.Text = spanish ? "Alertas de hardware" : "Hardware alerts";
        AlertsDetail.Text = spanish
            ? "Avisa solo ante carga sostenida o temperatura elevada."
            : "Warns only on sustained load or high temperature.";
        LimitsTitle.Text = spanish ? "CAPACIDADES VERIFICADAS" : "VERIFIED CAPABILITIES";
        OverlayCapability.Text = spanish
            ? "Overlay: CPU, GPU, RAM, red, temperaturas y relojes reales. FPS/frametime aparece N/D sin proveedor compatible."
            : "Overlay: real CPU, GPU, RAM, network, temperatures and clocks. FPS/frametime is N/A without a compatible provider.";
        GpuCapability.Text = spanish
            ? "Ajuste de GPU: bloqueado hasta integrar y firmar un proveedor NVAPI/ADL verificable. No se muestran controles simulados."
            : "GPU tuning: locked until a verifiable signed NVAPI/ADL provider is integrated. No simulated controls are shown.";
        InputCapability.Text = spanish
            ? "Entrada: diagnóstico XInput/HID. DALNELIO no inyecta macros en juegos ni evade sistemas anticheat."
            : "Input: XInput/HID diagnostics. DALNELIO does not inject macros into games or bypass anti-cheat.";
        SafetyText.Text = spanish
            ? "Seguridad primero: ningún perfil desactiva Defender, mitigaciones del kernel, controladores o anticheat para fabricar FPS."
            : "Safety first: profiles never disable Defender, kernel mitigations, drivers or anti-cheat to manufacture FPS.";
        LinksText.Text = spanish ? "Producto, soporte y comunidad oficial." : "Official product, support and community.";
        OfficialSiteButton.Content = spanish ? "Sitio oficial" : "Official site";
    }
}
