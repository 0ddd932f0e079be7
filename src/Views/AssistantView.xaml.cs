/*
 * Answers questions in a help panel. The preset buttons, the Ask button and Enter in the text box
 * all lead to ShowAsync. ShowAsync first tries the remote assistant when it is configured.
 * Otherwise, or when that attempt gives no usable answer, it builds a keyword-matched local answer
 * from the current telemetry snapshot. A busy flag allows only one request at a time. Language is
 * read again on every request, but the mode labels are refreshed only when the control loads.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio.Views;

public partial class AssistantView : UserControl
{
    /// <summary>
    /// Source of the live readings, read through Current each time an answer is built, so figures
    /// reflect that moment.
    /// </summary>
    private readonly TelemetryService telemetry;
    /// <summary>
    /// Callback for one-line status messages, called on remote fallback and after every completed
    /// answer.
    /// </summary>
    private readonly Action<string> status;
    /// <summary>
    /// Its IsConfigured flag decides both the mode label and whether a remote call is attempted at
    /// all.
    /// </summary>
    private readonly AssistantService assistant;
    /// <summary>
    /// Blocks re-entry into ShowAsync while an answer is pending, since Enter in the text box still
    /// works while the Ask button is disabled.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True while the box still shows its initial hint; the first focus clears it once and switches
    /// to the normal text brush.
    /// </summary>
    private bool placeholder = true;

    public AssistantView(TelemetryService telemetry, Action<string> status, FirebaseAuthService authentication)
    {
        InitializeComponent();
        this.telemetry = telemetry;
        this.status = status;
        assistant = new AssistantService(authentication);
        // Labels are filled on Loaded rather than in the constructor, and again each time Loaded
        // fires.
        Loaded += (_, _) => UpdateLanguageAndMode();
    }

    /// <summary>
    /// Each preset passes a keyword that BuildLocalAnswer recognises, for example "dpc" reaches the
    /// interrupt branch when no remote answer is used.
    /// </summary>
    private async void Ping_Click(object sender, RoutedEventArgs e) => await ShowAsync("ping");
    private async void Fps_Click(object sender, RoutedEventArgs e) => await ShowAsync("fps");
    private async void Dpc_Click(object sender, RoutedEventArgs e) => await ShowAsync("dpc");
    private async void Ram_Click(object sender, RoutedEventArgs e) => await ShowAsync("ram");
    /// <summary>
    /// Text is passed untrimmed; ShowAsync drops whitespace-only input and trims before the remote
    /// call. The hint shown before the box is first focused is not a question and passes as blank.
    /// </summary>
    private async void Ask_Click(object sender, RoutedEventArgs e) => await ShowAsync(placeholder ? string.Empty : QuestionBox.Text);

    private async void QuestionBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled stops it from reaching further handlers once the question is
        // submitted.
        e.Handled = true;
        await ShowAsync(QuestionBox.Text);
    }

    private void QuestionBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (!placeholder) return;
        QuestionBox.Text = string.Empty;
        // FindResource throws if no TextBrush resource is found up the element tree.
        QuestionBox.Foreground = (Brush)FindResource("TextBrush");
        placeholder = false;
    }

    private void UpdateLanguageAndMode()
    {
        bool spanish = LocalizationService.IsSpanish;
        ModeLabel.Text = assistant.IsConfigured
            ? spanish ? "Asistencia inteligente protegida" : "Protected intelligent assistance"
            : spanish ? "Diagnóstico local privado" : "Private local diagnostics";
        AssistantModeText.Text = spanish
            ? "Las preguntas se limitan a DALNELIO, Windows, hardware, juegos, rendimiento y red. No se guarda una clave dentro del programa."
            : "Questions are restricted to DALNELIO, Windows, hardware, games, performance and networking. No API key is stored inside the application.";

        // Only the initial English prompt is replaced, detected by its ordinal prefix; an answer
        // already shown is kept, and switching back to English does not restore the English
        // prompt.
        if (spanish && AnswerText.Text.StartsWith("Choose a question", StringComparison.Ordinal))
            AnswerText.Text = "Elige una pregunta o describe un síntoma. DALNELIO separa la latencia de red, entrada, frame time y controladores en lugar de tratarlas como el mismo problema.";
    }

    private async Task ShowAsync(string question)
    {
        // Calls made while a request runs, or with a blank question, return at once, so repeated
        // clicks are dropped rather than queued.
        if (busy || string.IsNullOrWhiteSpace(question)) return;

        busy = true;
        AskButton.IsEnabled = false;
        // Captured once so the busy label, answer, status messages and restored label all use one
        // language even if the setting changes mid-request.
        bool spanish = LocalizationService.IsSpanish;
        AskButton.Content = spanish ? "Analizando…" : "Analyzing…";

        try
        {
            string? answer = null;
            if (assistant.IsConfigured)
            {
                try
                {
                    // The remote call receives the trimmed question, the current snapshot and the
                    // language flag.
                    answer = await assistant.AskAsync(question.Trim(), telemetry.Current, spanish);
                }
                catch (Exception)
                {
                    // Any exception is absorbed here and reported through status; answer stays
                    // null so the local path runs below.
                    status(spanish ? "El servicio inteligente no respondió; se usó el diagnóstico local" : "The intelligent service did not respond; local diagnostics were used");
                }
            }

            // A null, empty or whitespace remote reply also falls back to the local answer, which
            // reads Current again rather than reusing the snapshot sent remotely.
            AnswerText.Text = string.IsNullOrWhiteSpace(answer)
                ? BuildLocalAnswer(question, telemetry.Current, spanish)
                : answer;

            // Reported on both paths, after the fallback message when one was sent.
            status(spanish ? "El Asistente DALNELIO completó el diagnóstico" : "DALNELIO Assistant completed the diagnostic");
        }
        finally
        {
            // Runs even if building the local answer throws, so the button is never left disabled
            // and busy never stays set.
            busy = false;
            AskButton.IsEnabled = true;
            AskButton.Content = spanish ? "Preguntar" : "Ask";
        }
    }

    /// <summary>
    /// Returns the first branch whose keywords occur as substrings of the lowercased question, so
    /// branch order settles overlaps. "ms" counts only as a unit, alone or after a number, so
    /// "fps drops in programs" gets the frame-rate answer, not the latency one.
    /// </summary>
    private static string BuildLocalAnswer(string question, TelemetrySnapshot snapshot, bool spanish)
    {
        string query = question.Trim().ToLowerInvariant();

        if (query.Contains("ping") || query.Contains("latenc") || Regex.IsMatch(query, @"(?<![a-z])ms\b"))
            return spanish
                ? "El ping de red es solo una etapa. El frame time, la cola de renderizado, la pantalla, el USB y la latencia DPC también influyen. Compara frame time con jitter y pérdida; cambiar DNS no reduce una ruta de juego ya establecida."
                : "Network ping is only one stage. Frame time, the render queue, display, USB handling and DPC latency also affect responsiveness. Compare frame time with jitter and packet loss; changing DNS does not lower an established game route.";

        // Loads are formatted as whole percentages, so a CPU load of 37.6 shows as 38%.
        if (query.Contains("fps") || query.Contains("frame") || query.Contains("rendimiento"))
            return spanish
                ? $"DALNELIO mide CPU {snapshot.CpuLoad:0}%, GPU {snapshot.GpuLoad:0}% y RAM {snapshot.MemoryLoad:0}%. Si baja el uso de GPU mientras aumenta el frame time de CPU, revisa carga principal, temperaturas y procesos en segundo plano antes de aplicar cambios genéricos."
                : $"DALNELIO reads CPU {snapshot.CpuLoad:0}%, GPU {snapshot.GpuLoad:0}% and RAM {snapshot.MemoryLoad:0}%. If GPU usage drops while CPU frame time rises, inspect main-thread load, temperatures and background processes before applying generic changes.";

        if (query.Contains("dpc") || query.Contains("isr") || query.Contains("driver") || query.Contains("controlador"))
            return spanish
                ? "DPC e ISR gestionan interrupciones de hardware. Un controlador de red, audio, almacenamiento o GPU puede causar picos. La atribución real requiere una captura ETW o LatencyMon; DALNELIO no inventa la causa usando porcentajes."
                : "DPC and ISR handle hardware interrupts. A network, audio, storage or GPU driver can cause spikes. Real attribution requires an ETW capture or LatencyMon; DALNELIO does not invent a cause from percentages.";

        // Sizes use one decimal place, so 12.34 of 31.9 GB prints as 12.3 of 31.9 GB.
        if (query.Contains("ram") || query.Contains("memoria") || query.Contains("standby"))
            return spanish
                ? $"Windows usa RAM libre como caché. Ahora se usan {snapshot.UsedMemoryGb:0.0} de {snapshot.TotalMemoryGb:0.0} GB. Limpiar standby repetidamente puede generar fallos de página y stutter; hazlo solo al diagnosticar presión de memoria comprobada."
                : $"Windows uses free RAM as cache. Current usage is {snapshot.UsedMemoryGb:0.0} of {snapshot.TotalMemoryGb:0.0} GB. Repeated standby cleanup can create page faults and stutter; use it only for proven memory pressure.";

        // The count is simply the number of entries in snapshot.Drives.
        if (query.Contains("disco") || query.Contains("disk") || query.Contains("unidad"))
            return spanish
                ? $"DALNELIO detecta {snapshot.Drives.Count} unidades listas. Revisa espacio libre y actividad antes de limpiar; borrar Prefetch de rutina no mejora el rendimiento."
                : $"DALNELIO detects {snapshot.Drives.Count} ready drives. Check free space and activity before cleanup; routinely deleting Prefetch does not improve performance.";

        // "pc" is also matched inside longer words, so such questions land here when no earlier
        // branch matched.
        if (query.Contains("hardware") || query.Contains("equipo") || query.Contains("laptop") || query.Contains("portátil") || query.Contains("pc"))
        {
            // Each drive becomes its name without trailing backslashes, its type and its size
            // rounded to whole GB; a drive named C:\ of 512.4 GB yields "C: <type> 512 GB", and an
            // empty list leaves empty parentheses.
            string drives = string.Join(", ", snapshot.Drives.Select(drive => $"{drive.Name.TrimEnd('\\')} {drive.Type} {drive.TotalGb:0} GB"));
            return spanish
                ? $"Equipo detectado: {snapshot.CpuName}, {snapshot.GpuName}, {snapshot.TotalMemoryGb:0.0} GB de RAM y {snapshot.Drives.Count} unidades ({drives}). DALNELIO puede reducir trabajo propio en segundo plano, aplicar perfiles de energía reversibles y medir cuellos de botella. No puede garantizar más FPS ni menor input lag sin comparar frame time, temperaturas y carga durante el juego."
                : $"Detected system: {snapshot.CpuName}, {snapshot.GpuName}, {snapshot.TotalMemoryGb:0.0} GB RAM and {snapshot.Drives.Count} drives ({drives}). DALNELIO can reduce its own background work, apply reversible power profiles and measure bottlenecks. It cannot guarantee higher FPS or lower input lag without comparing frame time, temperatures and load during gameplay.";
        }

        if (query.Contains("dalnelio") || query.Contains("optimizer") || query.Contains("optimiz") || query.Contains("juego") || query.Contains("game"))
            return spanish
                ? "Puedo ayudarte con DALNELIO, hardware, perfiles, red, juegos y cambios reversibles. Describe el síntoma y cuándo ocurre; recomendaré primero una medición y después una acción compatible."
                : "I can help with DALNELIO, hardware, profiles, networking, games and reversible changes. Describe the symptom and when it occurs; I will recommend a measurement first and then a supported action.";

        // Reached only when no keyword above matched.
        return spanish
            ? "Solo respondo preguntas relacionadas con DALNELIO Optimizer, Windows, hardware, juegos, rendimiento y diagnóstico de red."
            : "I only answer questions related to DALNELIO Optimizer, Windows, hardware, gaming, performance and network diagnostics.";
    }
}
