/*
 * Shows which gaming and system tweaks are already in effect and applies the checked ones. Refresh
 * reads current-user and local-machine registry values plus the active power scheme. It ticks each
 * box whose values all match the target that Apply would write. Refresh runs on load and again
 * whenever the rollback service raises Changed. Apply_Click copies the box states on the UI
 * thread, writes every checked group through the rollback service on a worker thread, then reports
 * how many groups were applied; unchecked boxes are skipped, so applying never resets a tweak.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio.Views;

public partial class OptimizerView : UserControl, IRefreshable
{
    /// <summary>
    /// Every write goes through this service, and its Changed event triggers Refresh.
    /// </summary>
    private readonly RollbackService rollback;
    /// <summary>
    /// Host callbacks: status receives the result message after Apply, navigate receives a view
    /// key.
    /// </summary>
    private readonly Action<string> status;
    private readonly Action<string> navigate;
    /// <summary>
    /// Supplies the stored gaming plan id that Refresh compares with the active scheme.
    /// </summary>
    private readonly AppSettingsService settings;

    public OptimizerView(RollbackService rollback, Action<string> status, Action<string> navigate, AppSettingsService settings)
    {
        InitializeComponent();
        this.rollback = rollback;
        this.status = status;
        this.navigate = navigate;
        this.settings = settings;
        // Loaded can fire again whenever the view re-enters the visual tree, so the boxes are
        // re-read each time it is shown.
        Loaded += (_, _) => Refresh();
        // Changed can arrive from a non-UI thread, since Apply_Click calls the rollback setters on
        // a worker; Invoke runs Refresh on the UI thread and blocks the caller until it returns.
        rollback.Changed += (_, _) => Dispatcher.Invoke(Refresh);
    }

    public void Refresh()
    {
        // A box is checked only when every value it covers equals its target; a missing key or
        // value leaves it unchecked.
        GameModeToggle.IsChecked = RegistryEquals("Software\\Microsoft\\GameBar", "AutoGameModeEnabled", 1);
        GameDvrToggle.IsChecked = RegistryEquals("Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled", 0) &&
                                  RegistryEquals("System\\GameConfigStore", "GameDVR_Enabled", 0);
        // All short-circuits, so the first mismatching mouse value ends the check.
        MouseToggle.IsChecked = new[] { "MouseSpeed", "MouseThreshold1", "MouseThreshold2" }.All(name => RegistryEquals("Control Panel\\Mouse", name, "0"));
        KeyboardToggle.IsChecked = RegistryEquals("Control Panel\\Keyboard", "KeyboardDelay", "0") &&
                                  RegistryEquals("Control Panel\\Keyboard", "KeyboardSpeed", "31");
        StartupDelayToggle.IsChecked = RegistryEquals("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize", "StartupDelayInMSec", 0);
        TransparencyToggle.IsChecked = RegistryEquals("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "EnableTransparency", 0);
        SuggestionsToggle.IsChecked = RegistryEquals("Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager", "SoftLandingEnabled", 0) &&
                                      RegistryEquals("Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager", "SubscribedContent-338389Enabled", 0);
        AnimationsToggle.IsChecked = RegistryEquals("Control Panel\\Desktop\\WindowMetrics", "MinAnimate", "0") &&
                                     RegistryEquals("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects", "VisualFXSetting", 2);
        SearchHighlightsToggle.IsChecked = RegistryEquals("Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings", "IsDynamicSearchBoxEnabled", 0);
        WidgetsToggle.IsChecked = RegistryEquals("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarDa", 0);
        // The last two tweaks live under HKEY_LOCAL_MACHINE, so they use the machine reader.
        PowerThrottlingToggle.IsChecked = RegistryMachineEquals("SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling", "PowerThrottlingOff", 1);
        SystemResponsivenessToggle.IsChecked = RegistryMachineEquals("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile", "SystemResponsiveness", 0);

        var active = PowerPlanService.GetActiveScheme();
        // Checked only if the stored plan id parses and equals the active scheme; an empty or
        // malformed setting leaves the box unchecked.
        PowerPlanToggle.IsChecked = Guid.TryParse(settings.Current.DalnelioPowerGamingPlan, out var gaming) && active == gaming;
    }

    /// <summary>
    /// Opens the key read-only and compares the value as text, ignoring case. A missing key or
    /// value yields null, which never matches, and any exception counts as false.
    /// </summary>
    private static bool RegistryMachineEquals(string path, string name, object expected)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return string.Equals(key?.GetValue(name)?.ToString(), expected.ToString(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Same comparison for HKEY_CURRENT_USER. Comparing ToString forms lets one check cover both
    /// value kinds: a DWord 1 and the int 1 both become "1", and a string "0" matches "0".
    /// </summary>
    private static bool RegistryEquals(string path, string name, object expected)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            var value = key?.GetValue(name);
            return value is not null && string.Equals(value.ToString(), expected.ToString(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// The button stays disabled from the start until the result has been shown for 1.8 seconds, so
    /// a second Apply cannot start while writes run.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        ApplyButton.IsEnabled = false;
        ApplyResultText.Text = LocalizationService.IsSpanish ? "Aplicando…" : "Applying…";
        ApplyResultText.Visibility = Visibility.Visible;
        // States are copied into locals because WPF controls may only be read on the UI thread,
        // and the writes below run on a pool thread.
        var gameMode = GameModeToggle.IsChecked == true;
        var gameDvr = GameDvrToggle.IsChecked == true;
        var mouse = MouseToggle.IsChecked == true;
        var keyboard = KeyboardToggle.IsChecked == true;
        var startup = StartupDelayToggle.IsChecked == true;
        var transparency = TransparencyToggle.IsChecked == true;
        var suggestions = SuggestionsToggle.IsChecked == true;
        var animations = AnimationsToggle.IsChecked == true;
        var search = SearchHighlightsToggle.IsChecked == true;
        var widgets = WidgetsToggle.IsChecked == true;
        var powerPlan = PowerPlanToggle.IsChecked == true;
        var powerThrottle = PowerThrottlingToggle.IsChecked == true;
        var responsiveness = SystemResponsivenessToggle.IsChecked == true;
        // count tallies groups, not registry values: Game DVR writes two values but adds one.
        var count = 0;
        try
        {
        // Groups are written in a fixed order; an exception stops the worker partway, and groups
        // written before it stay applied.
        await Task.Run(() =>
        {
            if (gameMode) { rollback.SetCurrentUser("Game Mode", "Software\\Microsoft\\GameBar", "AutoGameModeEnabled", 1, RegistryValueKind.DWord); count++; }
            if (gameDvr) { rollback.SetCurrentUser("Game DVR", "Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled", 0, RegistryValueKind.DWord); rollback.SetCurrentUser("Game DVR", "System\\GameConfigStore", "GameDVR_Enabled", 0, RegistryValueKind.DWord); count++; }
            // The foreach body is only the SetCurrentUser call; count++ follows the loop and adds
            // one for all three mouse values.
            if (mouse) { foreach (var name in new[] { "MouseSpeed", "MouseThreshold1", "MouseThreshold2" }) rollback.SetCurrentUser("Mouse 1:1", "Control Panel\\Mouse", name, "0", RegistryValueKind.String); count++; }
            if (keyboard) { rollback.SetCurrentUser("Keyboard", "Control Panel\\Keyboard", "KeyboardDelay", "0", RegistryValueKind.String); rollback.SetCurrentUser("Keyboard", "Control Panel\\Keyboard", "KeyboardSpeed", "31", RegistryValueKind.String); count++; }
            if (powerPlan)
            {
                // When the returned set's Gaming id is Guid.Empty, the HighPerformance scheme is
                // activated instead. The group counts only if SetPowerPlan returns true.
                var plans = PowerPlanService.EnsureDalnelioPlans(settings);
                if (rollback.SetPowerPlan("DALNELIO Power Gaming", plans.Gaming == Guid.Empty ? PowerPlanService.HighPerformance : plans.Gaming)) count++;
            }
            if (startup) { rollback.SetCurrentUser("Explorer startup", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize", "StartupDelayInMSec", 0, RegistryValueKind.DWord); count++; }
            if (transparency) { rollback.SetCurrentUser("Transparency", "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "EnableTransparency", 0, RegistryValueKind.DWord); count++; }
            if (suggestions)
            {
                rollback.SetCurrentUser("Windows suggestions", "Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager", "SoftLandingEnabled", 0, RegistryValueKind.DWord);
                rollback.SetCurrentUser("Windows suggestions", "Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager", "SubscribedContent-338389Enabled", 0, RegistryValueKind.DWord);
                count++;
            }
            if (animations)
            {
                rollback.SetCurrentUser("Shell animations", "Control Panel\\Desktop\\WindowMetrics", "MinAnimate", "0", RegistryValueKind.String);
                rollback.SetCurrentUser("Shell animations", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects", "VisualFXSetting", 2, RegistryValueKind.DWord);
                count++;
            }
            if (search) { rollback.SetCurrentUser("Search highlights", "Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings", "IsDynamicSearchBoxEnabled", 0, RegistryValueKind.DWord); count++; }
            if (widgets) { rollback.SetCurrentUser("Taskbar Widgets", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarDa", 0, RegistryValueKind.DWord); count++; }
            // These HKEY_LOCAL_MACHINE writes are the ones the administrator message below refers
            // to.
            if (powerThrottle) { rollback.SetLocalMachine("Power throttling", "SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling", "PowerThrottlingOff", 1, RegistryValueKind.DWord); count++; }
            if (responsiveness) { rollback.SetLocalMachine("MMCSS responsiveness", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile", "SystemResponsiveness", 0, RegistryValueKind.DWord); count++; }
        });
        }
        catch (UnauthorizedAccessException)
        {
            // On access denial the handler returns early: the button is re-enabled, but the result
            // label stays visible.
            ApplyResultText.Text = LocalizationService.IsSpanish ? "Se requiere administrador" : "Administrator required";
            status(LocalizationService.IsSpanish ? "Los ajustes avanzados del sistema requieren abrir DALNELIO como administrador" : "Advanced system settings require running DALNELIO as administrator");
            ApplyButton.IsEnabled = true;
            return;
        }
        // Example: with Game Mode and Keyboard checked, count is 2 and the status reads "Applied 2
        // supported actions — rollback saved"; with nothing checked, count is 0 and the no-actions
        // text is used.
        var result = count == 0 ? (LocalizationService.IsSpanish ? "No hay acciones seleccionadas" : "No optimizer actions selected") : (LocalizationService.IsSpanish ? $"Aplicadas: {count} acciones — reversión guardada" : $"Applied {count} supported actions — rollback saved");
        ApplyResultText.Text = count == 0 ? (LocalizationService.IsSpanish ? "Sin cambios" : "No changes") : (LocalizationService.IsSpanish ? "Aplicado ✓" : "Applied ✓");
        ApplyResultText.Visibility = Visibility.Visible;
        // The sign-out hint is added only when the animations, widgets, power throttling or
        // responsiveness group was selected and something was applied.
        status((animations || widgets || powerThrottle || responsiveness) && count > 0 ? result + (LocalizationService.IsSpanish ? " • cierra sesión o reinicia para completar los cambios de interfaz" : " • sign out or restart to complete interface changes") : result);
        // Keeps the short result label visible for 1.8 seconds, then hides it and allows another
        // Apply.
        await Task.Delay(1800);
        ApplyButton.IsEnabled = true;
        ApplyResultText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Passes the key "rollback" to the host's navigate callback.
    /// </summary>
    private void Rollback_Click(object sender, RoutedEventArgs e) => navigate("rollback");
}
