/*
 * The start of the program. It loads the settings, writes unhandled exceptions to crash.log in
 * the app's AppData folder while CrashReports is on, creates the shared services once, starts
 * telemetry, whose readings also feed the hardware alerts, and opens MainWindow. Every start first
 * passes the licence gate, OnboardingWindow, which closes by itself for a returning user whose
 * licence is active; when it returns anything but true the program ends there. The app runs
 * until MainWindow exits it, since closing the window may only hide it in the notification area.
 */
using System.Windows;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio;

public partial class App : Application
{
    private AppSettingsService? settings;
    private TelemetryService? telemetry;
    private WallpaperService? wallpapers;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        settings = new AppSettingsService();
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrashLog(args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => WriteCrashLog(args.Exception);

        var authentication = new FirebaseAuthService();
        if (new OnboardingWindow(settings, authentication).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        telemetry = new TelemetryService(settings.Current);
        var alerts = new HardwareAlertService(settings);
        telemetry.Updated += (_, snapshot) => alerts.Observe(snapshot);
        telemetry.Start();
        var overlay = new OverlayService(telemetry, settings);
        var rollback = new RollbackService();
        wallpapers = new WallpaperService(settings);
        MainWindow = new MainWindow(settings, telemetry, overlay, rollback, alerts, wallpapers, authentication);
        MainWindow.Show();
        wallpapers.RestoreAnimated();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        telemetry?.Dispose();
        wallpapers?.StopAnimated(false);
        base.OnExit(e);
    }

    /// <summary>
    /// Appends the exception with its time; a log that cannot be written is skipped.
    /// </summary>
    private void WriteCrashLog(Exception? exception)
    {
        if (exception is null || settings?.Current.CrashReports != true) return;
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "crash.log"), $"[{DateTimeOffset.Now:u}] {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
