/*
 * Drives the health panel from user clicks: each handler takes the latest snapshot from
 * telemetry.Current, hands it with the rollback log to the health service, and writes the result
 * into named text blocks and the status callback. The findings from the last analysis and the last
 * completed stability summary are kept in fields so the export can reuse them. The rollback
 * Changed subscription made in the constructor is removed in Dispose, which also cancels any
 * capture still running.
 */
using LanveZa.BridaLio.Services;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace LanveZa.BridaLio.Views;

public partial class HealthCenterView : UserControl, IRefreshable, IDisposable
{
    private readonly TelemetryService telemetry;
    private readonly RollbackService rollback;
    /// <summary>
    /// Created here rather than passed in, so each view instance has its own health service.
    /// </summary>
    private readonly SystemHealthService health = new();
    private readonly Action<string> status;
    /// <summary>
    /// Starts empty; Export_Click reads an empty list as "not analysed yet" and runs an analysis
    /// first.
    /// </summary>
    private IReadOnlyList<HealthFinding> findings = [];
    /// <summary>
    /// Null until a stability capture completes; it is passed to the report export as-is.
    /// </summary>
    private StabilitySummary? stability;
    /// <summary>
    /// Non-null only while a capture runs, which is how Stability_Click decides whether a click
    /// starts a capture or cancels it.
    /// </summary>
    private CancellationTokenSource? stabilityCancellation;

    public HealthCenterView(TelemetryService telemetry, RollbackService rollback, Action<string> status)
    {
        InitializeComponent();
        this.telemetry = telemetry;
        this.rollback = rollback;
        this.status = status;
        rollback.Changed += Rollback_Changed;
        // Loaded fires each time the control enters the visual tree, so power, baseline and
        // process state are re-read whenever the panel is shown again.
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        var portable = health.ReadPortableStatus();
        // The AC flag only matters when a battery exists; without one the desktop text is shown
        // whatever OnAcPower holds.
        PowerSourceText.Text = portable.HasBattery
            ? portable.OnAcPower ? T("AC power") : T("Battery power")
            : T("Desktop / no battery");
        BatteryText.Text = portable.HasBattery
            ? $"{portable.ChargePercent}% · {T(portable.State)}"
            : T("No battery reported by Windows");
        ChangesText.Text = rollback.Entries.Count.ToString();
        var baseline = health.LoadBaseline();
        BaselineText.Text = baseline is null
            ? T("No baseline saved")
            : $"{T("Saved")} {baseline.CapturedAt:g} · CPU {baseline.Cpu:0}% · GPU {baseline.Gpu:0}%";
        RefreshProcesses();
    }

    private void Analyze_Click(object sender, RoutedEventArgs e)
    {
        findings = health.Analyze(telemetry.Current, rollback);
        FindingsList.ItemsSource = findings;
        FindingCountText.Text = $"{findings.Count} {T("checks")}";
        // Risk outranks Attention: a single Risk finding gives the red verdict however many
        // warnings there are, and only zero of both gives healthy.
        var risks = findings.Count(item => item.Severity == HealthLevel.Risk);
        var warnings = findings.Count(item => item.Severity == HealthLevel.Attention);
        OverallText.Text = risks > 0 ? T("RISK FOUND")
            : warnings > 0 ? T("ATTENTION")
            : T("HEALTHY");
        OverallDetail.Text = risks > 0 ? T("Review the red findings before applying changes.")
            : warnings > 0 ? T("One or more readings deserve verification.")
            : T("No immediate risk was detected in the current readings.");
        status(T("System health analysis completed"));
    }

    private async void Baseline_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks a second capture while this one awaits; the finally block
        // re-enables it on every path.
        BaselineButton.IsEnabled = false;
        BaselineButton.Content = LocalizationService.IsSpanish ? "Capturando…" : "Capturing…";
        try
        {
            var result = await health.CaptureSafeAsync(telemetry.Current);
            var baseline = result.Baseline;
            BaselineText.Text = $"{T("Saved")} {baseline.CapturedAt:g} · CPU {baseline.Cpu:0}% · GPU {baseline.Gpu:0}%";
            status(result.UsedFallback
                ? LocalizationService.IsSpanish
                    ? "Referencia guardada con lecturas de respaldo; uno o más sensores no estaban disponibles"
                    : "Baseline saved with fallback readings; one or more sensors were unavailable"
                : T("Performance baseline saved locally"));
        }
        catch (UnauthorizedAccessException)
        {
            // An access denial on the baseline file gets its own message. Every other failure goes
            // to the catch-all below, which keeps the exception from leaving this async void
            // handler and reaching the dispatcher.
            status(LocalizationService.IsSpanish
                ? "Windows bloqueó el archivo de referencia. Ejecuta DALNELIO con permisos adecuados e inténtalo de nuevo."
                : "Windows blocked the baseline file. Run DALNELIO with appropriate permissions and try again.");
        }
        catch
        {
            status(LocalizationService.IsSpanish
                ? "No se pudo guardar la referencia, pero DALNELIO continúa funcionando. Revisa los registros locales para más detalles."
                : "The baseline could not be saved, but DALNELIO is still running. Check local logs for details.");
        }
        finally
        {
            BaselineButton.Content = LocalizationService.IsSpanish ? "Capturar referencia" : "Capture baseline";
            BaselineButton.IsEnabled = true;
        }
    }

    private void Compare_Click(object sender, RoutedEventArgs e)
    {
        // The baseline is reloaded on each click, so the comparison always uses whatever was last
        // saved.
        var baseline = health.LoadBaseline();
        if (baseline is null)
        {
            status(T("Capture a baseline first"));
            return;
        }
        var current = telemetry.Current;
        CompareCpuText.Text = Delta(baseline.Cpu, current.CpuLoad, "%");
        CompareGpuText.Text = Delta(baseline.Gpu, current.GpuLoad, "%");
        CompareMemoryText.Text = Delta(baseline.Memory, current.MemoryLoad, "%");
        CompareProcessesText.Text = Delta(baseline.Processes, current.ProcessCount, string.Empty);
        status(T("Current readings compared with the saved baseline"));
    }

    private async void Stability_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a capture runs only cancels it. The awaiting call then ends in the
        // OperationCanceledException branch, and its finally block resets the button.
        if (stabilityCancellation is not null)
        {
            stabilityCancellation.Cancel();
            return;
        }
        stabilityCancellation = new CancellationTokenSource();
        StabilityButton.Content = T("Cancel");
        StabilityProgress.Value = 0;
        try
        {
            // A Progress<int> created on the UI thread posts each report back to that thread, so
            // setting the bar (range 0–30, one step per sample) is done there.
            var progress = new Progress<int>(value => StabilityProgress.Value = value);
            stability = await health.MonitorAsync(telemetry, 30, progress, stabilityCancellation.Token);
            StabilityText.Text = $"CPU {stability.AverageCpu:0}% avg / {stability.PeakCpu:0}% peak · GPU {stability.AverageGpu:0}% avg / {stability.PeakGpu:0}% peak · RAM {stability.PeakMemory:0}% peak. {T(stability.Conclusion)}";
            status(T("Stability capture completed"));
        }
        catch (OperationCanceledException)
        {
            // The stability field keeps its previous value here, because it is only assigned when
            // MonitorAsync returns.
            StabilityText.Text = T("Capture cancelled; no conclusion was saved.");
        }
        catch (Exception ex)
        {
            // Any other failure, such as a sensor read, is shown instead of leaving this async
            // void handler; the stability field keeps its previous value here as well.
            status((LocalizationService.IsSpanish ? "No se pudo completar la captura de estabilidad: " : "The stability capture could not be completed: ") + ex.Message);
        }
        finally
        {
            // Clearing the field here is what lets the next click start a new capture.
            stabilityCancellation.Dispose();
            stabilityCancellation = null;
            StabilityButton.Content = T("Start capture");
        }
    }

    private void Processes_Click(object sender, RoutedEventArgs e) => RefreshProcesses();
    /// <summary>
    /// The list is replaced wholesale, so any selection is lost on each refresh.
    /// </summary>
    private void RefreshProcesses() => ProcessList.ItemsSource = health.GetProcesses();

    private void CloseProcess_Click(object sender, RoutedEventArgs e)
    {
        if (ProcessList.SelectedItem is not HealthProcess process)
        {
            status(T("Select a visible user application first"));
            return;
        }
        var confirm = MessageBox.Show(
            LocalizationService.IsSpanish
                ? $"¿Enviar una solicitud normal para cerrar {process.Name}? Los datos sin guardar podrían perderse."
                : $"Send a normal close request to {process.Name}? Unsaved work may be lost.",
            "DALNELIO Optimizer", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;
        // The bool result is not used. The service's message is shown either way, and the list is
        // reloaded so that a closed application drops out.
        health.TryCloseProcess(process, out var message);
        status(T(message));
        RefreshProcesses();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Analyses on demand, so the report always carries findings even if Analyze was never
        // clicked.
        if (findings.Count == 0)
            findings = health.Analyze(telemetry.Current, rollback);
        try
        {
            var path = health.ExportReport(telemetry.Current, findings, rollback, stability);
            status(LocalizationService.IsSpanish ? $"Informe guardado en {path}" : $"Report saved to {path}");
            // Passing /select to explorer.exe opens the report's folder with the file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch
        {
            status(LocalizationService.IsSpanish ? "No se pudo exportar el informe de diagnóstico" : "The diagnostic report could not be exported");
        }
    }

    /// <summary>
    /// Dispatcher.Invoke runs the update on the UI thread, so the handler works whichever thread
    /// raises Changed.
    /// </summary>
    private void Rollback_Changed(object? sender, EventArgs e) =>
        Dispatcher.Invoke(() => ChangesText.Text = rollback.Entries.Count.ToString());

    /// <summary>
    /// Builds "before → after" with the suffix only after the second value, plus a signed change.
    /// For example, 20 and 35.5 with "%" give "20 → 35.5% (+15.5)", and 40 and 38 give "40 → 38%
    /// (-2)". A change that rounds to zero at one decimal, such as 0.04, falls to the third format
    /// section and prints "0".
    /// </summary>
    private static string Delta(double before, double after, string suffix)
    {
        var change = after - before;
        return $"{before:0.#} → {after:0.#}{suffix} ({change:+0.#;-0.#;0})";
    }

    private static string T(string text) => LocalizationService.T(text);

    /// <summary>
    /// Unsubscribes so the rollback service stops calling into this view, and cancels any capture
    /// still awaiting.
    /// </summary>
    public void Dispose()
    {
        rollback.Changed -= Rollback_Changed;
        stabilityCancellation?.Cancel();
        stabilityCancellation?.Dispose();
    }
}
