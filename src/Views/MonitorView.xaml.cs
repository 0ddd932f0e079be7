/*
 * Shows live telemetry. While the view is loaded it listens to TelemetryService.Updated, runs each
 * snapshot on the UI thread and renders it into text, a memory bar, a drive list and two line
 * charts. CPU and GPU load are appended to collections bound to the charts, which keep a rolling
 * window of the latest 50 readings.
 */
using LanveZa.BridaLio.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace LanveZa.BridaLio.Views;

public partial class MonitorView : UserControl
{
    private readonly TelemetryService telemetry;
    /// <summary>
    /// Bound as a chart's Values in Configure; because the collection is observable, each add or
    /// removal redraws the line without reassigning the series.
    /// </summary>
    private readonly ObservableCollection<double> cpu = new();
    private readonly ObservableCollection<double> gpu = new();

    public MonitorView(TelemetryService telemetry)
    {
        InitializeComponent();
        this.telemetry = telemetry;
        Configure(CpuChart, cpu, "#F2F2F2");
        Configure(GpuChart, gpu, "#BDBDBD");
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription, even if Loaded fires again
            // without an Unloaded in between.
            telemetry.Updated -= Telemetry_Updated;
            telemetry.Updated += Telemetry_Updated;
            // Renders the current snapshot at once, so the view isn't blank until the next update
            // arrives.
            Render(telemetry.Current);
        };
        // Dropping the handler on unload stops rendering while hidden and releases the service's
        // reference to this view.
        Unloaded += (_, _) => telemetry.Updated -= Telemetry_Updated;
    }

    /// <summary>
    /// Invoke blocks the raising thread until the render has finished on the UI thread.
    /// </summary>
    private void Telemetry_Updated(object? sender, TelemetrySnapshot e) => Dispatcher.Invoke(() => Render(e));

    private void Render(TelemetrySnapshot snapshot)
    {
        CpuTitle.Text = snapshot.CpuName;
        CpuValue.Text = $"{snapshot.CpuLoad:0}%";
        // NaN marks a temperature the snapshot lacks. A clock of zero or below shows a dash
        // instead.
        CpuTemp.Text = double.IsNaN(snapshot.CpuTemperature) ? LocalizationService.T("Temperature not exposed by Windows") : $"{snapshot.CpuTemperature:0} °C";
        CpuClock.Text = snapshot.CpuClock <= 0 ? "—" : $"{snapshot.CpuClock:0} MHz";
        GpuTitle.Text = snapshot.GpuName;
        GpuValue.Text = $"{snapshot.GpuLoad:0}%";
        GpuTemp.Text = double.IsNaN(snapshot.GpuTemperature) ? LocalizationService.T("Sensor unavailable") : $"{snapshot.GpuTemperature:0} °C";
        GpuClock.Text = snapshot.GpuClock <= 0 ? "—" : $"{snapshot.GpuClock:0} MHz";
        RamPercent.Text = $"{snapshot.MemoryLoad:0}%";
        RamDetail.Text = LocalizationService.IsSpanish ? $"{snapshot.UsedMemoryGb:0.0} de {snapshot.TotalMemoryGb:0.0} GB usados" : $"{snapshot.UsedMemoryGb:0.0} of {snapshot.TotalMemoryGb:0.0} GB used";
        RamBar.Value = snapshot.MemoryLoad;
        // Each drive becomes an anonymous object whose property names match the XAML bindings, and
        // TrimEnd turns "C:\" into "C:". The array is rebuilt on every update.
        DriveList.ItemsSource = snapshot.Drives.Select(drive => new
        {
            Name = drive.Name.TrimEnd('\\'),
            Label = $"{drive.Label} • {drive.Format}",
            UsedPercent = drive.UsedPercent,
            UsedText = $"{drive.UsedPercent:0}%",
            Detail = LocalizationService.IsSpanish ? $"{drive.FreeGb:0.0} GB libres de {drive.TotalGb:0.0}" : $"{drive.FreeGb:0.0} GB free of {drive.TotalGb:0.0}"
        }).ToArray();
        NetworkDown.Text = $"↓ {snapshot.DownloadMbps:0.00} Mbps";
        NetworkUp.Text = $"↑ {snapshot.UploadMbps:0.00} Mbps";
        Add(cpu, snapshot.CpuLoad);
        Add(gpu, snapshot.GpuLoad);
    }

    private static void Configure(LiveChartsCore.SkiaSharpView.WPF.CartesianChart chart, ObservableCollection<double> values, string hex)
    {
        var color = SKColor.Parse(hex);
        chart.Series =
        [
            new LineSeries<double>
            {
                // GeometrySize 0 hides point markers. The fill fades vertically, from alpha 95 at
                // the top to 2 at the bottom, between (0,0) and (0,1).
                Values = values,
                GeometrySize = 0,
                LineSmoothness = 0.65,
                Stroke = new SolidColorPaint(color) { StrokeThickness = 2.4f },
                Fill = new LinearGradientPaint([color.WithAlpha(95), color.WithAlpha(2)],
                    new SKPoint(0, 0), new SKPoint(0, 1))
            }
        ];
        chart.XAxes = [new Axis { IsVisible = false }];
        chart.YAxes = [new Axis
        {
            // A fixed 0–100 range keeps the chart from rescaling as load changes, which matches
            // the clamp in Add.
            MinLimit = 0,
            MaxLimit = 100,
            LabelsPaint = new SolidColorPaint(SKColor.Parse("#888888")),
            SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#202020")) { StrokeThickness = 1 },
            TextSize = 10
        }];
        chart.LegendPosition = LiveChartsCore.Measure.LegendPosition.Hidden;
    }

    private static void Add(ObservableCollection<double> values, double value)
    {
        // Clamps, then trims from the front: 103.2 is stored as 100 and -1 as 0, and the 51st
        // reading drops the oldest one.
        values.Add(Math.Clamp(value, 0, 100));
        while (values.Count > 50) values.RemoveAt(0);
    }
}
