/*
 * A frameless, topmost overlay near the top-right of the work area that shows one telemetry
 * snapshot as three text lines. Each Update call rewrites all three lines.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio.Views;

public partial class OverlayWindow : Window
{
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int value);

    public OverlayWindow()
    {
        InitializeComponent();
        // Places the window 22 units in from the right and top edges of the work area, using its
        // fixed width.
        Left = SystemParameters.WorkArea.Right - Width - 22;
        Top = SystemParameters.WorkArea.Top + 22;
        // The window handle exists only once SourceInitialized fires; the style word is read, and
        // three flag bits are ORed in while the existing ones are kept.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            var styles = GetWindowLong(handle, -20);
            SetWindowLong(handle, -20, styles | 0x00000020 | 0x00000080 | 0x08000000);
        };
    }

    public void Update(TelemetrySnapshot snapshot)
    {
        PrimaryText.Text = $"CPU {snapshot.CpuLoad:0}%  •  GPU {snapshot.GpuLoad:0}%  •  RAM {snapshot.MemoryLoad:0}%";
        // A temperature of zero or below is shown as N/D.
        SecondaryText.Text = $"CPU {(snapshot.CpuTemperature > 0 ? $"{snapshot.CpuTemperature:0} °C" : "N/D")}  {snapshot.CpuClock:0} MHz\nGPU {(snapshot.GpuTemperature > 0 ? $"{snapshot.GpuTemperature:0} °C" : "N/D")}  {snapshot.GpuClock:0} MHz  •  ↓ {snapshot.DownloadMbps:0.0} Mbps";
        FrameText.Text = "FPS / frametime: N/D · proveedor compatible requerido";
    }
}
