/*
 * Stand-in for the LiveCharts WPF CartesianChart (a renderer that NuGet does not serve here). It
 * keeps the series, axes, legend position and draw-margin frame the views assign and draws
 * nothing, so the views run without the real control.
 */
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : Control
{
    public IEnumerable<ISeries> Series { get; set; } = [];
    public IEnumerable<ICartesianAxis> XAxes { get; set; } = [];
    public IEnumerable<ICartesianAxis> YAxes { get; set; } = [];
    public LegendPosition LegendPosition { get; set; }
    public DrawMarginFrame? DrawMarginFrame { get; set; }
}
