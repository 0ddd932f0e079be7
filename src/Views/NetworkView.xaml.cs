/*
 * Drives a network diagnostics page: one-shot latency tests fill the metric labels and a line
 * chart, game-route probes list live endpoints for the selected game, and adapter buttons hand the
 * chosen adapter to the tuning service. Game route probes can be started by a button or repeated
 * by a five-second timer. The routeTestRunning flag keeps button clicks and timer ticks from
 * overlapping. All user feedback is reported through the injected status callback, with each
 * message chosen by LocalizationService.IsSpanish.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using LanveZa.BridaLio.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
namespace LanveZa.BridaLio.Views;

public partial class NetworkView : UserControl
{
    /// <summary>
    /// Receives every progress, result and error message this view produces; the view never shows
    /// status text itself.
    /// </summary>
    private readonly Action<string> status;
    private readonly NetworkTuningService tuning = new();
    /// <summary>
    /// Bound as the chart series Values, so refilling this collection redraws the latency line
    /// without rebuilding the series.
    /// </summary>
    private readonly ObservableCollection<double> samples = new();
    /// <summary>
    /// Passed only to ApplyLatencyRegistryAsync; the other adapter actions do not use it.
    /// </summary>
    private readonly RollbackService rollback;
    /// <summary>
    /// Runs only while the Live checkbox is checked; each tick repeats the route probe in live
    /// mode.
    /// </summary>
    private readonly DispatcherTimer liveTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly GameLibraryManager gameLibrary = GameLibraryManager.Current;
    /// <summary>
    /// Set for the whole duration of a route probe, so a tick or click arriving mid-run is dropped
    /// rather than queued.
    /// </summary>
    private bool routeTestRunning;
    public NetworkView(Action<string> status, RollbackService rollback)
    {
        InitializeComponent();
        this.status = status;
        this.rollback = rollback;
        var lineColor = SKColor.Parse("#E8E8E8");
        // One color drives the points, the stroke and the fill; the fill gradient runs from (0,0)
        // to (0,1), fading from alpha 90 at the top to alpha 2 at the bottom.
        LatencyChart.Series = new[] {
            new LineSeries<double> { Values = samples, GeometrySize = 5, GeometryFill = new SolidColorPaint(lineColor), GeometryStroke = null, Stroke = new SolidColorPaint(lineColor) { StrokeThickness = 2.5f }, Fill = new LinearGradientPaint(new[] { lineColor.WithAlpha(90), lineColor.WithAlpha(2) }, new SKPoint(0,0), new SKPoint(0,1)), LineSmoothness = 0.45 }
        };
        // Samples are only indexed, so the X axis carries no useful labels and is hidden.
        LatencyChart.XAxes = new[] { new Axis { IsVisible = false } };
        // MinLimit 0 keeps the latency scale anchored at zero, so a 40 ms spike is not exaggerated
        // by autoscaling.
        LatencyChart.YAxes = new[] { new Axis { MinLimit = 0, LabelsPaint = new SolidColorPaint(SKColor.Parse("#888888")), SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#202020")) { StrokeThickness = 1 }, TextSize = 10 } };
        LatencyChart.LegendPosition = LiveChartsCore.Measure.LegendPosition.Hidden;

        // Games load before adapters; for each picker, an empty list leaves nothing selected
        // (index -1). WPF can raise Loaded again when the view is re-attached, which reloads both
        // lists.
        Loaded += async (_, _) =>
        {
            await LoadGamesAsync();
            AdapterPicker.ItemsSource = await tuning.ReadAdaptersAsync();
            AdapterPicker.SelectedIndex = AdapterPicker.Items.Count > 0 ? 0 : -1;
        };

        // Ticks that fire while a probe is still running return at once because of the
        // routeTestRunning guard.
        liveTimer.Tick += async (_, _) => await RunGameRouteAsync(live: true);
    }
    /// <summary>
    /// Disables the route button when the game list is empty, since a probe needs a selected game.
    /// </summary>
    private async Task LoadGamesAsync()
    {
        GamePicker.ItemsSource = await gameLibrary.RefreshAsync();
        GamePicker.SelectedIndex = GamePicker.Items.Count > 0 ? 0 : -1;
        RunGameRouteButton.IsEnabled = GamePicker.Items.Count > 0;
    }
    /// <summary>
    /// The button stays disabled until the finally block, so a second diagnostic cannot start while
    /// one is awaiting.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        RunButton.IsEnabled = false; RunButton.Content = LocalizationService.IsSpanish ? "Probando conexión…" : "Testing connection…"; status(LocalizationService.IsSpanish ? "Ejecutando diagnóstico de red — 12 muestras" : "Running network diagnostics — 12 latency samples");
        try
        {
            var result = await NetworkDiagnosticsService.RunAsync();
            // Old samples are cleared first, so the chart shows only the latest run.
            samples.Clear(); foreach (var s in result.Samples) samples.Add(s);
            // Ping bands: under 30 is excellent and green, 30 up to 60 is good and amber, 60 or
            // more is high and red; for example, 45.2 ms shows GOOD in amber. Null router,
            // internet or lookup times show a text note instead of a number.
            PingValue.Text = $"{result.Ping:0.0} ms"; JitterValue.Text = $"{result.Jitter:0.0} ms"; LossValue.Text = $"{result.Loss:0.0} %"; DnsValue.Text = result.DnsName; DnsPing.Text = $"{result.DnsPing:0} ms"; RouterValue.Text = result.GatewayPing is null ? (LocalizationService.IsSpanish ? "Sin respuesta ICMP" : "No ICMP reply") : $"{result.GatewayPing:0.0} ms"; InternetValue.Text = result.TcpInternetPing is null ? (LocalizationService.IsSpanish ? "Sin conexión medible" : "No measurable connection") : $"{result.TcpInternetPing:0.0} ms"; ResolverValue.Text = result.DnsLookupTime is null ? (LocalizationService.IsSpanish ? "Consulta no disponible" : "Lookup unavailable") : $"{result.DnsLookupTime:0.0} ms"; PingStatus.Text = result.Ping < 30 ? (LocalizationService.IsSpanish ? "EXCELENTE" : "EXCELLENT") : result.Ping < 60 ? (LocalizationService.IsSpanish ? "BUENO" : "GOOD") : (LocalizationService.IsSpanish ? "ALTO" : "HIGH"); PingStatus.Foreground = result.Ping < 30 ? (Brush)FindResource("GreenBrush") : result.Ping < 60 ? (Brush)FindResource("AmberBrush") : (Brush)FindResource("RedBrush"); status(LocalizationService.IsSpanish ? $"Prueba completa — {result.Ping:0.0} ms de ping, {result.Jitter:0.0} ms de jitter" : $"Network test complete — {result.Ping:0.0} ms ping, {result.Jitter:0.0} ms jitter");
        }
        catch (Exception ex)
        {
            status((LocalizationService.IsSpanish ? "No se pudo completar el diagnóstico de red: " : "The network diagnostic could not be completed: ") + ex.Message);
        }
        finally
        {
            // Runs whether the test succeeds or throws, so the button is never left disabled.
            RunButton.Content = LocalizationService.IsSpanish ? "Ejecutar de nuevo  →" : "Run again  →"; RunButton.IsEnabled = true;
        }
    }
    private async void RunGameRoute_Click(object sender, RoutedEventArgs e) => await RunGameRouteAsync(live: false);

    /// <summary>
    /// Handles both Checked and Unchecked; on check, it probes at once so the first result does not
    /// wait five seconds for a tick.
    /// </summary>
    private async void LiveRoute_Changed(object sender, RoutedEventArgs e)
    {
        if (LiveRouteToggle.IsChecked == true)
        {
            liveTimer.Start();
            await RunGameRouteAsync(live: true);
        }
        else
        {
            liveTimer.Stop();
        }
    }

    /// <summary>
    /// Returns silently if a probe is already running or no game is selected. Live runs skip the
    /// "Analyzing" title and status messages, so repeated refreshes only replace the results.
    /// </summary>
    private async Task RunGameRouteAsync(bool live)
    {
        if (routeTestRunning || GamePicker.SelectedItem is not GameRecord game) return;

        routeTestRunning = true;
        RunGameRouteButton.IsEnabled = false;
        if (!live) GameRouteTitle.Text = LocalizationService.IsSpanish ? $"Analizando {game.Name}…" : $"Analyzing {game.Name}…";
        if (!live) status(LocalizationService.IsSpanish ? $"Buscando rutas activas de {game.Name}" : $"Looking for active {game.Name} routes");

        try
        {
            var result = await GameRouteDiagnosticsService.RunAsync(game);
            // The title suffix reflects result.IsRunning, not whether any endpoint was measured.
            GameRouteTitle.Text = result.IsRunning ? $"{result.GameName} • LIVE" : $"{result.GameName} • OFFLINE";
            GameRouteDetail.Text = LocalizationService.IsSpanish ? TranslateDetail(result.Detail) : result.Detail;
            // Projects each sample into an anonymous object whose Endpoint, PingLabel and State
            // names match the XAML bindings. A null ping shows a dash, and 12.34 becomes "12.3
            // ms". Only the three known English state phrases are replaced in Spanish; other text
            // passes through unchanged.
            GameRouteResults.ItemsSource = result.Samples.Select(sample => new { sample.Endpoint, PingLabel = sample.PingMs is null ? "—" : $"{sample.PingMs:0.0} ms", State = LocalizationService.IsSpanish ? sample.State.Replace("Measured ICMP", "ICMP medido").Replace("Measured TCP fallback", "TCP alternativo medido").Replace("ICMP blocked", "ICMP bloqueado") : sample.State }).ToArray();
            RouteValue.Text = result.Samples.Count == 0 ? (LocalizationService.IsSpanish ? "Sin ruta medible" : "No measurable route") : $"{result.Samples.Count} endpoints";
            if (!live) status(result.Samples.Count > 0 ? (LocalizationService.IsSpanish ? $"{result.Samples.Count} rutas activas encontradas" : $"Found {result.Samples.Count} active routes") : (LocalizationService.IsSpanish ? "Aún no hay rutas medibles" : "No measurable routes yet"));
        }
        catch (Exception ex)
        {
            // A probe that fails, on a click or a live tick, is reported; live refreshes go on.
            status((LocalizationService.IsSpanish ? "No se pudo medir la ruta del juego: " : "The game route could not be measured: ") + ex.Message);
        }
        finally
        {
            // Clears the guard even if the probe throws, otherwise every later click and tick
            // would be ignored.
            routeTestRunning = false;
            RunGameRouteButton.IsEnabled = true;
        }
    }

    private void OpenDnsSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A settings URI is not an executable, so it needs UseShellExecute to be opened by the
            // shell.
            Process.Start(new ProcessStartInfo("ms-settings:network-advancedsettings") { UseShellExecute = true });
            status(LocalizationService.IsSpanish ? "Se abrió la configuración avanzada de red de Windows" : "Opened Windows advanced network settings");
        }
        catch (Exception ex)
        {
            status((LocalizationService.IsSpanish ? "No se pudo abrir la configuración de red: " : "Could not open network settings: ") + ex.Message);
        }
    }

    /// <summary>
    /// Null when nothing is selected, and every adapter action then returns without a message.
    /// </summary>
    private NetworkAdapterChoice? SelectedAdapter() => AdapterPicker.SelectedItem as NetworkAdapterChoice;

    /// <summary>
    /// Passes the throttling checkbox as a flag. Only UnauthorizedAccessException is reported; it
    /// is shown as a request to run with administrator rights.
    /// </summary>
    private async void ApplyLatency_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAdapter() is not { } adapter) return;
        try
        {
            await tuning.ApplyLatencyRegistryAsync(adapter, rollback, ThrottlingToggle.IsChecked == true);
            status(LocalizationService.IsSpanish ? "Ajustes de latencia aplicados; reinicia para una comparación limpia" : "Latency settings applied; restart for a clean comparison");
        }
        catch (UnauthorizedAccessException)
        {
            status(LocalizationService.IsSpanish ? "Abre DALNELIO como administrador para cambiar el registro de red" : "Run DALNELIO as administrator to change network registry settings");
        }
    }

    private async void Cloudflare_Click(object sender, RoutedEventArgs e) => await SetDnsAsync("1.1.1.1", "1.0.0.1");

    private async void GoogleDns_Click(object sender, RoutedEventArgs e) => await SetDnsAsync("8.8.8.8", "8.8.4.4");

    /// <summary>
    /// An exit code of 0 is reported as the new DNS pair; any other code is shown raw. A
    /// Win32Exception is reported as a cancelled administrator approval.
    /// </summary>
    private async Task SetDnsAsync(string primary, string secondary)
    {
        if (SelectedAdapter() is not { } adapter) return;
        try
        {
            var code = await tuning.SetDnsAsync(adapter, primary, secondary);
            status(code == 0 ? $"DNS: {primary} / {secondary}" : $"DNS command exit code {code}");
        }
        catch (Win32Exception)
        {
            status(LocalizationService.IsSpanish ? "Se canceló la aprobación de administrador" : "Administrator approval was cancelled");
        }
    }

    private async void DisableLso_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAdapter() is not { } adapter) return;
        // Any answer other than Yes aborts before the tuning service is called.
        if (MessageBox.Show(LocalizationService.IsSpanish ? "LSO suele mejorar el rendimiento. Desactívalo solo para comparar tirones repetibles. ¿Continuar?" : "LSO usually improves throughput. Disable it only to compare repeatable stutter. Continue?", "DALNELIO Network", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { status($"LSO exit code {await tuning.DisableLsoAsync(adapter)}"); }
        catch (Win32Exception) { status(LocalizationService.IsSpanish ? "Operación cancelada" : "Operation cancelled"); }
    }

    private async void RestoreAdapter_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAdapter() is not { } adapter) return;
        try
        {
            var code = await tuning.RestoreAdapterAsync(adapter);
            // The service's code -2 means no backup exists for this adapter; every other code is
            // shown as a plain exit code.
            status(code == -2 ? (LocalizationService.IsSpanish ? "No existe una copia previa para este adaptador" : "No previous backup exists for this adapter") : $"Adapter restore exit code {code}");
        }
        catch (Win32Exception) { status(LocalizationService.IsSpanish ? "Operación cancelada" : "Operation cancelled"); }
    }

    /// <summary>
    /// Matches the exact English detail strings; any other detail, including unexpected ones, falls
    /// to the generic Spanish text about observed active routes.
    /// </summary>
    private static string TranslateDetail(string detail) => detail switch
    {
        "Launch the game and connect to a match or online menu, then run the test again." => "Abre el juego y entra a una partida o menú en línea; después ejecuta la prueba de nuevo.",
        "The game is running, but Windows has not exposed a measurable remote endpoint yet." => "El juego está abierto, pero Windows aún no expone un endpoint remoto medible. Esto es normal con servidores UDP; DALNELIO no inventa un ping de región.",
        _ => "Estas son rutas remotas activas observadas para el juego. Solo se muestran regiones cuando el publisher ofrece un catálogo verificable."
    };
}
