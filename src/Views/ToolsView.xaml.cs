/*
 * A tools screen that runs maintenance commands, opens system pages and applies reversible tuning.
 * Every outcome is written to the page and also passed to the status callback. Commands go through
 * Run, which starts the process, waits without blocking the UI and then reports the exit code.
 * Timer, priority and memory actions go through the PerformanceTuningService this view owns, so
 * the service lives only as long as the view. The DPC measurement runs on a pool thread and
 * reports an average, a peak and an interrupt rate.
 */
using LanveZa.BridaLio.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace LanveZa.BridaLio.Views;

public partial class ToolsView : UserControl, IDisposable
{
    /// <summary>
    /// Host-supplied sink that receives a copy of each status line shown here.
    /// </summary>
    private readonly Action<string> status;
    /// <summary>
    /// Holds the timer and priority state across clicks, and is released in Dispose.
    /// </summary>
    private readonly PerformanceTuningService tuning = new();
    public ToolsView(Action<string> status)
    {
        InitializeComponent();
        this.status = status;
    }

    /// <summary>
    /// Catches every exception itself, so the async void handlers that await it never see one
    /// escape, and the progress bar is always collapsed at the end.
    /// </summary>
    private async Task Run(string file, string args, bool elevated)
    {
        try
        {
            CommandText.Text = LocalizationService.IsSpanish ? $"Ejecutando {file} {args}" : $"Running {file} {args}";
            CommandProgress.Visibility = Visibility.Visible;
            status(CommandText.Text);
            // With elevated set, the shell uses the "runas" verb, which brings up the
            // administrator prompt. Otherwise the process starts directly with no console window.
            var start = new ProcessStartInfo(file, args)
            { UseShellExecute = elevated, Verb = elevated ? "runas" : string.Empty, CreateNoWindow = !elevated };
            // Process.Start can return null when no new process is started. That case is turned
            // into an error so the general catch reports it.
            using var process = Process.Start(start) ?? throw new InvalidOperationException(LocalizationService.IsSpanish ? "Windows no inició el comando." : "Windows did not start the command.");
            var window = Window.GetWindow(this);
            // The main window stops being topmost and is minimized, so it does not cover the
            // elevated command's own window.
            if (elevated && window is not null)
            {
                window.Topmost = false;
                window.WindowState = WindowState.Minimized;
            }
            // Awaiting keeps the UI thread free, and the code after it resumes on that thread, so
            // it can update the controls.
            await process.WaitForExitAsync();
            var code = process.ExitCode;
            // Only exit code 0 counts as success. For example, code 5 is shown as "finished with
            // code 5".
            CommandText.Text = code == 0
                ? (LocalizationService.IsSpanish ? $"{file} terminó correctamente" : $"{file} completed successfully")
                : (LocalizationService.IsSpanish ? $"{file} terminó con el código {code}" : $"{file} finished with code {code}");
            status(CommandText.Text);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The native error code 1223 from Process.Start is reported as a cancelled
            // administrator approval, not as a general failure.
            CommandText.Text = LocalizationService.IsSpanish ? "Se canceló la aprobación de administrador" : "Administrator approval was cancelled";
            status(CommandText.Text);
        }
        catch (Exception)
        {
            // Any other failure, such as a missing executable, produces a generic message naming
            // only the file.
            CommandText.Text = LocalizationService.IsSpanish ? $"No se pudo ejecutar {file}." : $"Unable to run {file}.";
            status(CommandText.Text);
        }
        finally { CommandProgress.Visibility = Visibility.Collapsed; }
    }
    /// <summary>
    /// Each button maps to a fixed command line; only the SFC, DISM and print-queue commands ask
    /// for elevation.
    /// </summary>
    private async void FlushDns_Click(object sender, RoutedEventArgs e) => await Run("ipconfig", "/flushdns", false);
    private async void Sfc_Click(object sender, RoutedEventArgs e) => await Run("sfc", "/scannow", true);
    private async void Dism_Click(object sender, RoutedEventArgs e) => await Run("DISM", "/Online /Cleanup-Image /CheckHealth", true);
    private async void DismRestore_Click(object sender, RoutedEventArgs e) => await Run("DISM", "/Online /Cleanup-Image /RestoreHealth", true);
    private async void Spooler_Click(object sender, RoutedEventArgs e)
    {
        // Nothing runs unless the user explicitly answers Yes, because queued print jobs are
        // deleted.
        if (MessageBox.Show(LocalizationService.IsSpanish ? "Se eliminarán los trabajos de impresión pendientes. ¿Continuar?" : "Pending print jobs will be deleted. Continue?", "DALNELIO Optimizer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Stops the spooler, deletes the queue files and restarts the service in one elevated
        // shell. Errors on the delete are suppressed, so Start-Service still runs.
        await Run("powershell.exe", "-NoProfile -Command \"Stop-Service Spooler -Force; Get-ChildItem -LiteralPath ($env:windir + '\\\\System32\\\\spool\\\\PRINTERS') -Force -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue; Start-Service Spooler\"", true);
    }
    /// <summary>
    /// These only hand a target to the shell; nothing is awaited or checked beyond starting it.
    /// </summary>
    private void Activation_Click(object sender, RoutedEventArgs e) => Open("ms-settings:activation");
    private void Office_Click(object sender, RoutedEventArgs e) => Open("https://account.microsoft.com/services");
    private void SpicetifyGuide_Click(object sender, RoutedEventArgs e) => Open("https://spicetify.app/docs/advanced-usage/installation/");
    private async void SpicetifyApply_Click(object sender, RoutedEventArgs e) => await Run("spicetify.exe", "backup apply", false);
    private async void SpicetifyRestore_Click(object sender, RoutedEventArgs e) => await Run("spicetify.exe", "restore backup apply", false);
    private void Resmon_Click(object sender, RoutedEventArgs e) => Open("resmon.exe");
    private void Services_Click(object sender, RoutedEventArgs e) => Open("services.msc");

    private void Timer_Click(object sender, RoutedEventArgs e)
    {
        // If the service throws, the labels keep their previous text and only a failure status is
        // sent.
        try
        {
            // The new state is the inverse of the service's current state, so one button both
            // enables and releases the request.
            var enable = !tuning.TimerResolutionActive;
            var resolution = tuning.SetLowLatencyTimer(enable);
            // The format "0.###" trims trailing zeros: 0.5 shows as "0.5 ms" and 1.0 as "1 ms".
            TimerStateText.Text = enable
                ? (LocalizationService.IsSpanish ? $"Solicitud activa · {resolution:0.###} ms" : $"Request active · {resolution:0.###} ms")
                : (LocalizationService.IsSpanish ? "Valor predeterminado de Windows" : "Windows default");
            TimerButton.Content = enable ? (LocalizationService.IsSpanish ? "Desactivar y liberar" : "Disable and release") : (LocalizationService.IsSpanish ? "Activar en esta sesión" : "Enable for this session");
            status(TimerStateText.Text);
        }
        catch { status(LocalizationService.IsSpanish ? "No se pudo cambiar la resolución del temporizador" : "The timer resolution could not be changed"); }
    }

    private void Boost_Click(object sender, RoutedEventArgs e)
    {
        // The result carries the success flag, the process name and PID, and a message used for
        // the English failure text.
        var result = tuning.BoostForeground();
        BoostStateText.Text = result.Success ? $"{result.ProcessName} · PID {result.ProcessId} · Above Normal" : (LocalizationService.IsSpanish ? "No se aplicó ningún cambio" : "No change was applied");
        status(result.Success ? (LocalizationService.IsSpanish ? $"Prioridad reversible aplicada a {result.ProcessName}" : $"Reversible priority applied to {result.ProcessName}") : (LocalizationService.IsSpanish ? "No se pudo cambiar la prioridad de la aplicación" : result.Message));
    }

    private void RestoreBoost_Click(object sender, RoutedEventArgs e)
    {
        // The label is reset whatever the count. The count itself goes only into the status line.
        var restored = tuning.RestoreBoosts();
        BoostStateText.Text = LocalizationService.IsSpanish ? "Sin aplicaciones priorizadas" : "No application boosted";
        status(LocalizationService.IsSpanish ? $"Se restauraron {restored} prioridades" : $"Restored {restored} priorities");
    }

    private void TrimMemory_Click(object sender, RoutedEventArgs e)
    {
        // A fresh Process object is fetched for each reading, because a Process instance caches
        // its figures. Bytes are divided by 1024 twice, so 157286400 bytes shows as 150 MB.
        var before = Process.GetCurrentProcess().WorkingSet64 / 1024d / 1024d;
        var success = PerformanceTuningService.TrimDalnelioWorkingSet();
        var after = Process.GetCurrentProcess().WorkingSet64 / 1024d / 1024d;
        MemoryStateText.Text = success ? $"{before:0} MB → {after:0} MB" : (LocalizationService.IsSpanish ? "Windows rechazó la solicitud" : "Windows rejected the request");
        status(success ? (LocalizationService.IsSpanish ? "Se redujo únicamente la memoria de trabajo de DALNELIO" : "Only DALNELIO's working set was trimmed") : MemoryStateText.Text);
    }

    private async void Dpc_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, which prevents overlapping
        // measurements.
        DpcButton.IsEnabled = false;
        CommandProgress.Visibility = Visibility.Visible;
        CommandText.Text = LocalizationService.IsSpanish ? "Midiendo DPC e interrupciones durante 10 segundos…" : "Measuring DPC and interrupts for 10 seconds…";
        status(CommandText.Text);
        try
        {
            // Runs the measurement off the UI thread. Any exception it throws lands in the catch
            // below.
            var result = await Task.Run(MeasureDpcAsync);
            CommandText.Text = LocalizationService.IsSpanish
                ? $"DPC promedio {result.DpcAverage:0.00}% • pico {result.DpcPeak:0.00}% • {result.InterruptsAverage:0} interrupciones/s"
                : $"DPC average {result.DpcAverage:0.00}% • peak {result.DpcPeak:0.00}% • {result.InterruptsAverage:0} interrupts/s";
            status(CommandText.Text);
        }
        catch (Exception)
        {
            CommandText.Text = LocalizationService.IsSpanish ? "No se pudo medir DPC; los contadores necesarios no están disponibles" : "DPC could not be measured; the required counters are unavailable";
            status(CommandText.Text);
        }
        finally { CommandProgress.Visibility = Visibility.Collapsed; DpcButton.IsEnabled = true; }
    }

    private static async Task<DpcResult> MeasureDpcAsync()
    {
        using var sampler = new NativeDpcSampler();
        if (!sampler.IsAvailable)
            throw new InvalidOperationException(LocalizationService.IsSpanish ? "Los contadores DPC de Windows no están disponibles." : "Windows DPC counters are unavailable.");
        // The first reading is discarded and serves only as a baseline for the samples that
        // follow.
        sampler.Sample();
        await Task.Delay(1000);
        var dpcValues = new List<double>();
        var interruptValues = new List<double>();
        // One second of warm-up plus ten 900 ms pauses gives about ten seconds in total.
        for (var i = 0; i < 10; i++)
        {
            var sample = sampler.Sample();
            // A null sample is skipped, so the averages cover only the valid readings.
            if (sample is not null)
            {
                dpcValues.Add(sample.Value.DpcPercentage);
                interruptValues.Add(sample.Value.InterruptsPerSecond);
            }
            await Task.Delay(900);
        }
        // With no valid samples, Average and Max would throw, so a clear error is raised instead.
        if (dpcValues.Count == 0)
            throw new InvalidOperationException(LocalizationService.IsSpanish ? "Windows no devolvió muestras DPC válidas." : "Windows returned no valid DPC samples.");
        // For example, DPC readings of 1.2, 0.8 and 2.0 give an average of 1.33 and a peak of
        // 2.00.
        return new(dpcValues.Average(), dpcValues.Max(), interruptValues.Average());
    }

    private void Open(string file)
    {
        // Shell execution lets Windows resolve URIs, settings pages and .msc files through their
        // associations.
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })?.Dispose(); status(LocalizationService.IsSpanish ? $"Se abrió {file}" : $"Opened {file}"); }
        catch { status(LocalizationService.IsSpanish ? $"No se pudo abrir {file}" : $"Could not open {file}"); }
    }

    /// <summary>
    /// The owner must call this when the view is discarded so the service can release what it
    /// holds.
    /// </summary>
    public void Dispose() => tuning.Dispose();

    /// <summary>
    /// Carries the three figures from the pool thread back to the UI.
    /// </summary>
    private sealed record DpcResult(double DpcAverage, double DpcPeak, double InterruptsAverage);
}
