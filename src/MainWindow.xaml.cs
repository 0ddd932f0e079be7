/*
 * The shell. It builds each page the first time it is shown, with the shared services it takes,
 * and keeps it for later visits; pages are keyed as the views call navigate(key) and as LastPage
 * stores it. The status line shows what the pages report. A language switch translates the window
 * and asks the built pages to refresh their texts. With MinimizeToTray on, the close button only
 * hides the window in the notification area, whose menu reopens it or exits the program; while the
 * window is hidden or minimized and Background efficiency is on, telemetry runs in background
 * mode. Hardware alerts appear as balloons from the notification-area icon, in the current
 * language. The settings page's update check runs here and opens UpdateWindow when a newer version
 * is published.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LanveZa.BridaLio.Services;
using LanveZa.BridaLio.Views;
using Forms = System.Windows.Forms;

namespace LanveZa.BridaLio;

public partial class MainWindow : Window
{
    private readonly AppSettingsService settings;
    private readonly TelemetryService telemetry;
    private readonly Dictionary<string, Func<UserControl>> pages;
    private readonly Dictionary<string, UserControl> created = new();
    private readonly Forms.NotifyIcon tray;
    private readonly Forms.ToolStripMenuItem openItem;
    private readonly Forms.ToolStripMenuItem exitItem;
    /// <summary>
    /// Set by the tray's exit item, so the next close ends the program instead of hiding it.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Mirrors !IsVisible for the telemetry thread, which may not read the window's properties.
    /// </summary>
    private volatile bool hidden;
    /// <summary>
    /// The language of the last walk; null until the constructor's first one.
    /// </summary>
    private string? walkedLanguage;

    public MainWindow(AppSettingsService settings, TelemetryService telemetry, OverlayService overlay, RollbackService rollback, HardwareAlertService alerts, WallpaperService wallpapers, FirebaseAuthService authentication)
    {
        InitializeComponent();
        MonochromeTheme.Apply(this);
        this.settings = settings;
        this.telemetry = telemetry;
        pages = new()
        {
            ["dashboard"] = () => new DashboardView(telemetry, Status, settings, Navigate),
            ["optimizer"] = () => new OptimizerView(rollback, Status, Navigate, settings),
            ["monitor"] = () => new MonitorView(telemetry),
            ["game"] = () => new GameModeView(rollback, settings, Status),
            ["launcher"] = () => new GameLauncherView(Status),
            ["network"] = () => new NetworkView(Status, rollback),
            ["devices"] = () => new DevicesView(Status),
            ["health"] = () => new HealthCenterView(telemetry, rollback, Status),
            ["assistant"] = () => new AssistantView(telemetry, Status, authentication),
            ["tools"] = () => new ToolsView(Status),
            ["apps"] = () => new AppsView(Status),
            ["wallpapers"] = () => new WallpapersView(wallpapers, settings, Status),
            ["rollback"] = () => new RollbackView(rollback, Status),
            ["community"] = () => new CommunityView(settings, authentication, Status),
            ["settings"] = () => new SettingsView(settings, authentication, Status, ApplyLanguage, CheckForUpdatesAsync),
            ["about"] = () => new AboutView(settings, overlay, Status),
        };

        openItem = new Forms.ToolStripMenuItem("Open DALNELIO", null, (_, _) => ShowFromTray());
        exitItem = new Forms.ToolStripMenuItem("Exit", null, (_, _) => { exiting = true; Close(); });
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(openItem);
        menu.Items.Add(exitItem);
        tray = new Forms.NotifyIcon
        {
            Icon = Environment.ProcessPath is { } path ? System.Drawing.Icon.ExtractAssociatedIcon(path) : System.Drawing.SystemIcons.Application,
            Text = "DALNELIO Optimizer",
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.DoubleClick += (_, _) => ShowFromTray();
        // Alerts come from the telemetry thread; the balloon is shown from the UI thread.
        alerts.AlertRaised += (_, alert) => Dispatcher.BeginInvoke(() =>
            tray.ShowBalloonTip(5000, "DALNELIO Optimizer", LocalizationService.IsSpanish ? alert.Spanish : alert.English, Forms.ToolTipIcon.Warning));

        StateChanged += (_, _) => UpdateBackgroundMode();
        IsVisibleChanged += (_, _) => UpdateBackgroundMode();
        IsVisibleChanged += (_, _) => hidden = !IsVisible;
        telemetry.Updated += CareForMemory;
        ApplyLanguage(settings.Current.Language);
        Navigate(settings.Current.RestoreLastPage ? settings.Current.LastPage : "dashboard");
    }

    private void Status(string text) => StatusText.Text = text;

    /// <summary>
    /// An unknown key shows the dashboard. A page is translated once when it is built; a language
    /// walk writes every text back from its first original, so walking it again on each visit
    /// would wipe what the page has shown since.
    /// </summary>
    private void Navigate(string key)
    {
        if (!pages.ContainsKey(key)) key = "dashboard";
        if (!created.TryGetValue(key, out var view))
        {
            view = pages[key]();
            created[key] = view;
            LocalizationService.Apply(view, LocalizationService.CurrentLanguage);
        }
        PageHost.Content = view;
        foreach (var button in Navigation.Children.OfType<Button>())
            button.FontWeight = Equals(button.Tag, key) ? FontWeights.Bold : FontWeights.Normal;
        if (settings.Current.LastPage == key) return;
        settings.Current.LastPage = key;
        settings.Save();
    }

    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key }) Navigate(key);
    }

    /// <summary>
    /// Walks the window and the built pages only when the language changes: a walk writes every
    /// text back from its first original, so a settings save with the same language would wipe
    /// what the pages show.
    /// </summary>
    private void ApplyLanguage(string language)
    {
        if (language == walkedLanguage) return;
        walkedLanguage = language;
        LocalizationService.Apply(this, language);
        foreach (var view in created.Values)
        {
            // The page on screen was walked with the window; the others are walked here.
            if (!ReferenceEquals(view, PageHost.Content)) LocalizationService.Apply(view, language);
            if (view is IRefreshable refreshable) refreshable.Refresh();
            if (view is AboutView about) about.RefreshLanguage();
            if (view is DashboardView dashboard) dashboard.RefreshGreeting();
        }
        openItem.Text = LocalizationService.IsSpanish ? "Abrir DALNELIO" : "Open DALNELIO";
        exitItem.Text = LocalizationService.IsSpanish ? "Salir" : "Exit";
    }

    /// <summary>
    /// SettingsView's update check: a newer published version opens UpdateWindow; otherwise, or
    /// when the manifest cannot be had, the status line says so.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        bool spanish = LocalizationService.IsSpanish;
        Status(spanish ? "Buscando actualizaciones…" : "Checking for updates…");
        UpdateManifest? manifest;
        try
        {
            manifest = await new UpdateService().CheckAsync();
        }
        catch (Exception)
        {
            Status(spanish ? "No se pudo comprobar si hay actualizaciones" : "Updates could not be checked right now");
            return;
        }
        if (manifest == null)
        {
            Status(spanish ? "DALNELIO está actualizado" : "DALNELIO is up to date");
            return;
        }
        Status(spanish ? $"Versión {manifest.Version} disponible" : $"Version {manifest.Version} is available");
        new UpdateWindow(manifest, spanish) { Owner = this }.ShowDialog();
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void UpdateBackgroundMode() =>
        telemetry.SetBackgroundMode(!IsVisible || WindowState == WindowState.Minimized);

    /// <summary>
    /// Runs on telemetry's thread once per sample, so the trim comes at most once per telemetry
    /// interval, and only while the window is hidden and system memory load is at the threshold.
    /// </summary>
    private void CareForMemory(object? sender, TelemetrySnapshot snapshot)
    {
        if (hidden && settings.Current.BackgroundMemoryCare && snapshot.MemoryLoad >= settings.Current.MemoryCareThresholdPercent)
            PerformanceTuningService.TrimDalnelioWorkingSet();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!exiting && settings.Current.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        foreach (var view in created.Values.OfType<IDisposable>()) view.Dispose();
        tray.Dispose();
        base.OnClosed(e);
        Application.Current.Shutdown();
    }
}
