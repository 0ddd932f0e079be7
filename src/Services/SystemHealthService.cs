/*
 * Turns a telemetry snapshot and the rollback store into ranked health findings, in English or
 * Spanish depending on LocalizationService. It also saves and reloads a JSON performance baseline
 * under the roaming application data folder, samples the live TelemetryService once per second for
 * a stability summary, lists the largest processes and sends normal close requests to eligible
 * ones, and writes a diagnostic JSON report to Documents. Battery state comes from one WMI query
 * used by both analysis paths and by the report. The class keeps no state beyond its folder path,
 * so calls can come in any order, but LoadBaseline returns nothing until a capture has written the
 * file.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;

namespace LanveZa.BridaLio.Services;

public sealed class SystemHealthService
{
    /// <summary>
    /// Baseline storage folder; only CaptureSafe creates it, so before the first capture
    /// LoadBaseline simply finds no file.
    /// </summary>
    private readonly string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio");
    private string BaselinePath => Path.Combine(dataDirectory, "performance-baseline.json");

    /// <summary>
    /// Each Add call builds one finding from fixed thresholds, and AnalyzeSpanish repeats the same
    /// thresholds, so a threshold change must be made in both methods. Example: MemoryLoad 85 gives
    /// Attention, the "usable headroom" title (the title switches only at 90) and the close-apps
    /// advice (the advice switches at 80).
    /// </summary>
    public IReadOnlyList<HealthFinding> Analyze(TelemetrySnapshot snapshot, RollbackService rollback)
    {
        if (LocalizationService.IsSpanish)
        {
            return AnalyzeSpanish(snapshot, rollback);
        }

        var findings = new List<HealthFinding>();
        Add(findings, snapshot.CpuLoad >= 90 ? HealthLevel.Attention : HealthLevel.Correct,
            "CPU", snapshot.CpuLoad >= 90 ? "Sustained CPU pressure" : "CPU load is within a normal range",
            $"Current total processor load: {snapshot.CpuLoad:0}%.",
            "Measure during the workload that feels slow before changing Windows.");

        Add(findings, snapshot.MemoryLoad >= 90 ? HealthLevel.Risk : snapshot.MemoryLoad >= 80 ? HealthLevel.Attention : HealthLevel.Correct,
            "Memory", snapshot.MemoryLoad >= 90 ? "Very little physical memory is available" : "Physical memory has usable headroom",
            $"{snapshot.UsedMemoryGb:0.0} of {snapshot.TotalMemoryGb:0.0} GB in use ({snapshot.MemoryLoad:0}%).",
            snapshot.MemoryLoad >= 80 ? "Close memory-heavy user applications or inspect the process list." : "No memory purge is recommended.");

        Add(findings, TemperatureLevel(snapshot.CpuTemperature, 90, 80), "CPU temperature",
            TemperatureTitle(snapshot.CpuTemperature, "CPU"), TemperatureText(snapshot.CpuTemperature),
            "Check cooling only if a high temperature persists under a repeatable load.");
        Add(findings, TemperatureLevel(snapshot.GpuTemperature, 88, 78), "GPU temperature",
            TemperatureTitle(snapshot.GpuTemperature, "GPU"), TemperatureText(snapshot.GpuTemperature),
            "Compare temperature and clock while the game is running.");
        // Example: 8 GB free is Risk, 15 GB is Attention, 30 GB is Correct; the
        // title changes only at 25.
        Add(findings, snapshot.DiskFreeGb < 10 ? HealthLevel.Risk : snapshot.DiskFreeGb < 25 ? HealthLevel.Attention : HealthLevel.Correct,
            "Storage", snapshot.DiskFreeGb < 25 ? "System drive space is limited" : "System drive has free space",
            $"Approximately {snapshot.DiskFreeGb:0.0} GB free on the system volume.", "Preview cleanup targets before deleting anything.");
        // Any recorded rollback entry raises a Recommendation so that pending reversible changes
        // appear in the list.
        Add(findings, rollback.Entries.Count > 0 ? HealthLevel.Recommendation : HealthLevel.Correct,
            "Reversibility", rollback.Entries.Count > 0 ? "DALNELIO has reversible changes recorded" : "No pending DALNELIO changes",
            $"{rollback.Entries.Count} prior values are currently stored.", "Use Rollback Center to inspect or restore individual changes.");
        // A battery finding is added only when WMI reports a battery; desktops and failed queries
        // add no entry. Attention needs both discharging and a charge at or below 20, so 15% on AC
        // power is still Correct.
        var battery = ReadPortableStatus();
        if (battery.HasBattery)
        {
            Add(findings, !battery.OnAcPower && battery.ChargePercent <= 20 ? HealthLevel.Attention : HealthLevel.Correct,
                "Battery", battery.OnAcPower ? "Laptop is connected to AC power" : "Laptop is running on battery",
                $"Charge: {battery.ChargePercent}% · {battery.State}.", "Use Balanced or Office on battery; reserve Gaming for AC power.");
        }

        // Findings are ordered by each HealthFinding's Severity, highest first; OrderByDescending
        // is stable, so findings of equal severity keep the order they were added in.
        return findings.OrderByDescending(item => item.Severity).ToArray();
    }

    /// <summary>
    /// Mirrors Analyze finding by finding with Spanish text; the temperature titles are built
    /// inline here instead of through TemperatureTitle.
    /// </summary>
    private IReadOnlyList<HealthFinding> AnalyzeSpanish(TelemetrySnapshot snapshot, RollbackService rollback)
    {
        var findings = new List<HealthFinding>();
        Add(findings, snapshot.CpuLoad >= 90 ? HealthLevel.Attention : HealthLevel.Correct,
            "CPU", snapshot.CpuLoad >= 90 ? "Presión sostenida de CPU" : "La carga de CPU está dentro de un rango normal",
            $"Carga total actual del procesador: {snapshot.CpuLoad:0}%.",
            "Mide durante la carga de trabajo que se siente lenta antes de cambiar Windows.");

        Add(findings, snapshot.MemoryLoad >= 90 ? HealthLevel.Risk : snapshot.MemoryLoad >= 80 ? HealthLevel.Attention : HealthLevel.Correct,
            "Memoria",
            snapshot.MemoryLoad >= 90 ? "Queda muy poca memoria física disponible" : "La memoria física tiene margen disponible",
            $"{snapshot.UsedMemoryGb:0.0} de {snapshot.TotalMemoryGb:0.0} GB en uso ({snapshot.MemoryLoad:0}%).",
            snapshot.MemoryLoad >= 80 ? "Cierra aplicaciones de usuario con alto consumo o revisa la lista de procesos." : "No se recomienda purgar la memoria.");

        Add(findings, TemperatureLevel(snapshot.CpuTemperature, 90, 80), "Temperatura de CPU",
            double.IsNaN(snapshot.CpuTemperature) ? "El sensor de CPU no está disponible" : "Se midió la temperatura de CPU",
            SpanishTemperature(snapshot.CpuTemperature),
            "Revisa la refrigeración solo si una temperatura alta persiste bajo una carga repetible.");
        Add(findings, TemperatureLevel(snapshot.GpuTemperature, 88, 78), "Temperatura de GPU",
            double.IsNaN(snapshot.GpuTemperature) ? "El sensor de GPU no está disponible" : "Se midió la temperatura de GPU",
            SpanishTemperature(snapshot.GpuTemperature),
            "Compara la temperatura y la frecuencia mientras el juego está abierto.");
        Add(findings, snapshot.DiskFreeGb < 10 ? HealthLevel.Risk : snapshot.DiskFreeGb < 25 ? HealthLevel.Attention : HealthLevel.Correct,
            "Almacenamiento",
            snapshot.DiskFreeGb < 25 ? "El espacio de la unidad del sistema es limitado" : "La unidad del sistema tiene espacio libre",
            $"Aproximadamente {snapshot.DiskFreeGb:0.0} GB libres en el volumen del sistema.",
            "Previsualiza los objetivos de limpieza antes de eliminar algo.");
        Add(findings, rollback.Entries.Count > 0 ? HealthLevel.Recommendation : HealthLevel.Correct,
            "Reversibilidad",
            rollback.Entries.Count > 0 ? "DALNELIO tiene cambios reversibles registrados" : "No hay cambios pendientes de DALNELIO",
            $"Actualmente hay {rollback.Entries.Count} valores anteriores guardados.",
            "Usa el Centro de reversión para inspeccionar o restaurar cambios individuales.");
        var battery = ReadPortableStatus();
        if (battery.HasBattery)
        {
            // The charge text is rebuilt from OnAcPower because PortableStatus.State only carries
            // English wording.
            Add(findings,
                !battery.OnAcPower && battery.ChargePercent <= 20 ? HealthLevel.Attention : HealthLevel.Correct,
                "Batería",
                battery.OnAcPower ? "La laptop está conectada a la corriente" : "La laptop está usando la batería",
                $"Carga: {battery.ChargePercent}% · {(battery.OnAcPower ? "Cargando o conectada" : "Descargando")}.",
                "Usa Equilibrado u Oficina con batería; reserva Gaming para corriente alterna.");
        }

        return findings.OrderByDescending(item => item.Severity).ToArray();
    }

    /// <summary>
    /// Synchronous wrapper that drops the administrator, counter and degraded flags but still
    /// writes the baseline file.
    /// </summary>
    public PerformanceBaseline Capture(TelemetrySnapshot snapshot) => CaptureSafe(snapshot).Baseline;

    /// <summary>
    /// Runs the capture, including its WMI query and file write, on the thread pool; a token
    /// cancelled before the work starts yields a cancelled task, but once CaptureSafe begins it
    /// runs to completion.
    /// </summary>
    public Task<BaselineCaptureResult> CaptureSafeAsync(TelemetrySnapshot snapshot, CancellationToken token = default)
    {
        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            return CaptureSafe(snapshot);
        }, token);
    }

    private BaselineCaptureResult CaptureSafe(TelemetrySnapshot snapshot)
    {
        // Both probes are only reported back to the caller; neither changes the values that get
        // stored.
        var administrator = IsAdministrator();
        var countersAvailable = ArePerformanceCountersAvailable();
        // Degraded when the processor WMI query fails or any reading is NaN or infinite, so a
        // machine without a temperature sensor (NaN reading) always captures as degraded.
        var degraded = !countersAvailable || !AllFinite(
            snapshot.CpuLoad, snapshot.GpuLoad, snapshot.MemoryLoad,
            snapshot.DownloadMbps, snapshot.UploadMbps,
            snapshot.CpuTemperature, snapshot.GpuTemperature);
        // Stored values are normalized: loads are clamped to 0–100 (105 becomes 100, NaN becomes
        // 0), non-finite temperatures become 0, and network rates and process count are floored at
        // 0.
        var captured = new PerformanceBaseline(
            DateTime.Now,
            Percent(snapshot.CpuLoad),
            Percent(snapshot.GpuLoad),
            Percent(snapshot.MemoryLoad),
            FiniteOrZero(snapshot.CpuTemperature),
            FiniteOrZero(snapshot.GpuTemperature),
            Math.Max(0, FiniteOrZero(snapshot.DownloadMbps)),
            Math.Max(0, FiniteOrZero(snapshot.UploadMbps)),
            Math.Max(0, snapshot.ProcessCount),
            SafePowerPlan());

        Directory.CreateDirectory(dataDirectory);
        // Writing a .tmp file first and then replacing the target with File.Move keeps the
        // previous baseline whole if serialization or the write fails partway.
        var temporaryPath = BaselinePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(captured, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryPath, BaselinePath, true);
        return new BaselineCaptureResult(captured, administrator, countersAvailable, degraded);
    }

    /// <summary>
    /// Any read or JSON error yields null, the same as a missing file, so callers cannot tell a
    /// corrupt baseline from an absent one.
    /// </summary>
    public PerformanceBaseline? LoadBaseline()
    {
        try
        {
            return File.Exists(BaselinePath)
                ? JsonSerializer.Deserialize<PerformanceBaseline>(File.ReadAllText(BaselinePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads telemetry.Current instead of measuring, so the samples only vary as fast as
    /// TelemetryService refreshes that property. Progress reports the number of samples taken, from
    /// 1 up to seconds. Cancellation throws OperationCanceledException from either check, and no
    /// partial summary is returned.
    /// </summary>
    public async Task<StabilitySummary> MonitorAsync(TelemetryService telemetry, int seconds, IProgress<int>? progress, CancellationToken token)
    {
        var samples = new List<TelemetrySnapshot>();
        var started = DateTime.Now;
        for (var index = 0; index < seconds; index++)
        {
            token.ThrowIfCancellationRequested();
            samples.Add(telemetry.Current);
            progress?.Report(index + 1);
            await Task.Delay(1000, token);
        }

        // When seconds is zero or negative the loop never runs; falling back to one current
        // snapshot keeps Average and Max from throwing on an empty list.
        var observed = samples.Count > 0 ? samples : [telemetry.Current];
        var peakCpuTemperature = MaxFinite(observed.Select(item => item.CpuTemperature));
        var peakGpuTemperature = MaxFinite(observed.Select(item => item.GpuTemperature));
        // The checks run in fixed priority: memory at 95, then CPU temperature at 90, GPU
        // temperature at 88, then CPU load at 95. A run peaking at 96% memory and 92 °C therefore
        // reports only memory. A NaN peak temperature fails its comparison and falls through to
        // the next check.
        var recommendation = observed.Max(item => item.MemoryLoad) >= 95
            ? "Memory pressure was the clearest limit."
            : peakCpuTemperature >= 90
                ? "CPU temperature reached a range that deserves a cooling check."
                : peakGpuTemperature >= 88
                    ? "GPU temperature reached a range that deserves a cooling check."
                    : observed.Max(item => item.CpuLoad) >= 95
                        ? "The processor reached saturation during the capture."
                        : "No obvious saturation was observed during this capture.";
        // The duration stored is the requested seconds, not the measured elapsed time.
        return new StabilitySummary(started, seconds, observed.Average(item => item.CpuLoad), observed.Max(item => item.CpuLoad),
            observed.Average(item => item.GpuLoad), observed.Max(item => item.GpuLoad), observed.Max(item => item.MemoryLoad),
            peakCpuTemperature, peakGpuTemperature, recommendation);
    }

    /// <summary>
    /// Returns the 40 processes with the largest working set, converted to megabytes (52,428,800
    /// bytes becomes 50).
    /// </summary>
    public IReadOnlyList<HealthProcess> GetProcesses()
    {
        var items = new List<HealthProcess>();
        foreach (var process in Process.GetProcesses())
        {
            // A process that exits while its properties are read throws, and the outer catch drops
            // it from the list; the finally disposes every Process either way.
            try
            {
                var path = string.Empty;
                // MainModule throws for processes the caller cannot open; the path then stays
                // empty, which ClassifyProcess treats as protected.
                try { path = process.MainModule?.FileName ?? string.Empty; } catch { }
                var classified = ClassifyProcess(path, process.SessionId);
                var isUserApplication = classified == "User application";
                var displayCategory = isUserApplication
                    ? LocalizationService.IsSpanish ? "Aplicación de usuario" : "User application"
                    : LocalizationService.IsSpanish ? "Windows / protegido" : "Windows / protected";
                // CanClose requires a user application that is not this process and has a main
                // window, so background user processes are listed but cannot be closed.
                items.Add(new HealthProcess(process.Id, process.ProcessName, process.WorkingSet64 / 1024d / 1024d,
                    displayCategory,
                    isUserApplication && process.Id != Environment.ProcessId && process.MainWindowHandle != IntPtr.Zero));
            }
            catch { }
            finally { process.Dispose(); }
        }
        return items.OrderByDescending(item => item.MemoryMb).Take(40).ToArray();
    }

    /// <summary>
    /// Relies on the CanClose flag set by GetProcesses and looks the process up again by Id; a
    /// process that has since exited makes GetProcessById throw, which lands in the catch.
    /// </summary>
    public bool TryCloseProcess(HealthProcess item, out string message)
    {
        message = LocalizationService.IsSpanish ? "El proceso no se modificó." : "The process was not changed.";
        if (!item.CanClose)
        {
            message = LocalizationService.IsSpanish
                ? "DALNELIO solo cierra aplicaciones visibles del usuario; Windows y los procesos en segundo plano están protegidos."
                : "DALNELIO only closes visible user applications; Windows and background processes are protected.";
            return false;
        }
        try
        {
            using var process = Process.GetProcessById(item.Id);
            // CloseMainWindow only posts a close message to the main window; true means the
            // request was sent, and the application may still prompt the user or keep running.
            if (!process.CloseMainWindow())
            {
                message = LocalizationService.IsSpanish
                    ? "La aplicación no aceptó una solicitud normal de cierre."
                    : "The application did not accept a normal close request.";
                return false;
            }
            message = LocalizationService.IsSpanish
                ? "Se envió una solicitud normal de cierre a " + item.Name + "."
                : "A normal close request was sent to " + item.Name + ".";
            return true;
        }
        catch
        {
            message = LocalizationService.IsSpanish
                ? "No se pudo enviar la solicitud de cierre."
                : "The close request could not be sent.";
            return false;
        }
    }

    /// <summary>
    /// Only the first battery WMI returns is read. No battery and a failed query both return
    /// HasBattery false with AC power and 100% charge; they differ only in the State text.
    /// </summary>
    public PortableStatus ReadPortableStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT BatteryStatus, EstimatedChargeRemaining FROM Win32_Battery");
            using var results = searcher.Get();
            var battery = results.Cast<ManagementObject>().FirstOrDefault();
            if (battery == null) return new PortableStatus(false, true, 100, "No battery reported");
            // Missing properties fall back to 0, which is not in the charging set and so reads as
            // discharging.
            var status = Convert.ToUInt16(battery["BatteryStatus"] ?? 0);
            var charge = Convert.ToInt32(battery["EstimatedChargeRemaining"] ?? 0);
            // Only these status values count as charging or connected; every other value is
            // treated as discharging.
            var charging = status is 2 or 3 or 6 or 7 or 8 or 9 or 11;
            return new PortableStatus(true, charging, charge, charging ? "Charging or connected" : "Discharging");
        }
        catch
        {
            return new PortableStatus(false, true, 100, "Battery status unavailable");
        }
    }

    /// <summary>
    /// Writes the report to a Documents subfolder and returns its full path. The file name carries
    /// local time to the second, so two exports in the same second share a name and the later one
    /// overwrites the earlier.
    /// </summary>
    public string ExportReport(TelemetrySnapshot snapshot, IReadOnlyList<HealthFinding> findings, RollbackService rollback, StabilitySummary? stability)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DALNELIO Reports");
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, $"DALNELIO-Diagnostic-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        // ProcessPath can be null; the empty fallback sends both Sha256 and ReadSignature into
        // their failure branches.
        var executable = Environment.ProcessPath ?? string.Empty;
        var signature = ReadSignature(executable);
        // The anonymous object's property names become the JSON keys. Rollback entries are reduced
        // to group, name, capture time and kind, so their stored prior values are not written.
        // Battery status is queried again here instead of being passed in.
        var payload = new
        {
            generatedAt = DateTime.Now,
            privacy = "Local diagnostic export. No passwords, tokens, activation codes or personal files are included.",
            windows = Environment.OSVersion.VersionString,
            architecture = RuntimeInformation.OSArchitecture.ToString(),
            telemetry = snapshot,
            battery = ReadPortableStatus(),
            findings,
            stability,
            reversibleChanges = rollback.Entries.Select(entry => new { entry.Group, entry.Name, entry.CapturedAt, entry.Kind }),
            application = new
            {
                version = "1.0",
                sha256 = Sha256(executable),
                signature
            }
        };
        File.WriteAllText(destination, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals }));
        return destination;
    }

    /// <summary>
    /// Session 0 or an unreadable path counts as protected; otherwise a case-insensitive prefix
    /// match on the Windows folder decides, so C:\Windows\explorer.exe is protected and C:\Program
    /// Files\App\app.exe is a user application. GetProcesses compares the returned English string,
    /// so it must stay unchanged.
    /// </summary>
    private static string ClassifyProcess(string path, int sessionId)
    {
        if (sessionId == 0 || string.IsNullOrWhiteSpace(path)) return "Windows / protected";
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return path.StartsWith(windows, StringComparison.OrdinalIgnoreCase) ? "Windows / protected" : "User application";
    }

    /// <summary>
    /// Hashes the whole file as uppercase hex; any failure to open or read it returns a placeholder
    /// instead of throwing.
    /// </summary>
    private static string Sha256(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch
        {
            return "Unavailable";
        }
    }

    /// <summary>
    /// Returns only the certificate subject; a file without an embedded signature throws and gets
    /// the fallback text.
    /// </summary>
    private static string ReadSignature(string path)
    {
        try
        {
            return X509Certificate.CreateFromSignedFile(path).Subject;
        }
        catch
        {
            return "Unsigned development build";
        }
    }

    /// <summary>
    /// NaN means no reading and yields Recommendation, not Correct. With the CPU limits 90 and 80,
    /// a reading of 92 is Risk, 85 is Attention and 70 is Correct.
    /// </summary>
    private static HealthLevel TemperatureLevel(double value, double risk, double attention)
    {
        if (double.IsNaN(value)) return HealthLevel.Recommendation;
        if (value >= risk) return HealthLevel.Risk;
        return value >= attention ? HealthLevel.Attention : HealthLevel.Correct;
    }

    private static string TemperatureTitle(double value, string component) =>
        double.IsNaN(value) ? component + " sensor is unavailable" : component + " temperature was measured";

    private static string TemperatureText(double value) =>
        double.IsNaN(value) ? "Windows and the installed sensor provider did not expose this reading." : $"Current reading: {value:0} °C.";

    private static string SpanishTemperature(double value) =>
        double.IsNaN(value) ? "Windows y el proveedor de sensores instalado no expusieron esta lectura." : $"Lectura actual: {value:0} °C.";

    /// <summary>
    /// Skips NaN, so a sensor that drops out on some samples still yields a peak; if every value is
    /// NaN it returns NaN. Infinities are not filtered.
    /// </summary>
    private static double MaxFinite(IEnumerable<double> values)
    {
        var finite = values.Where(value => !double.IsNaN(value)).ToArray();
        return finite.Length == 0 ? double.NaN : finite.Max();
    }

    private static void Add(ICollection<HealthFinding> target, HealthLevel level, string area, string title, string explanation, string recommendation) =>
        target.Add(new HealthFinding(level, area, title, explanation, recommendation));

    private static double FiniteOrZero(double value) => double.IsFinite(value) ? value : 0;
    /// <summary>
    /// Non-finite input becomes 0 before clamping, so -3 gives 0, 140 gives 100 and NaN gives 0.
    /// </summary>
    private static double Percent(double value) => Math.Clamp(FiniteOrZero(value), 0, 100);
    private static bool AllFinite(params double[] values) => values.All(double.IsFinite);

    /// <summary>
    /// Any exception or null scheme is stored as Unknown, so a power plan error never stops a
    /// capture.
    /// </summary>
    private static string SafePowerPlan()
    {
        try { return PowerPlanService.GetActiveScheme()?.ToString() ?? "Unknown"; }
        catch { return "Unknown"; }
    }

    /// <summary>
    /// Checks role membership of the current identity; if the identity cannot be read, the result
    /// is false.
    /// </summary>
    private static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A successful WMI processor query with at least one row is taken to mean load counters work;
    /// any exception means they are unavailable.
    /// </summary>
    private static bool ArePerformanceCountersAvailable()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor");
            using var results = searcher.Get();
            return results.Count > 0;
        }
        catch
        {
            return false;
        }
    }

}
