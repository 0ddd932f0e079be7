/*
 * Shows the attached-device inventory and live input readings for mouse, keyboard and gamepad, and
 * opens system settings pages. Refresh fills the device and summary texts from DeviceService and
 * then calls RefreshLiveInput. A one-second timer calls RefreshLiveInput again while the view is
 * loaded. Mouse and key handlers only increment counters. The timer turns the mouse counter into a
 * per-second rate and polls XInput slots for the first connected gamepad.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio.Views;

public partial class DevicesView : UserControl, IRefreshable
{
    /// <summary>
    /// Callback that sends status and error messages to the hosting window.
    /// </summary>
    private readonly Action<string> status;
    /// <summary>
    /// Ticks once per second, so the difference between two mouse counter snapshots reads as events
    /// per second.
    /// </summary>
    private readonly DispatcherTimer inputTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Running total of mouse moves over the test area; it never resets.
    /// </summary>
    private int mouseEvents;
    /// <summary>
    /// Value of mouseEvents at the last RefreshLiveInput call, used as the start of the next rate
    /// window.
    /// </summary>
    private int previousMouseEvents;
    private int keyEvents;

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState(uint userIndex, out XInputState state);

    public DevicesView(Action<string> status)
    {
        InitializeComponent();
        this.status = status;
        // Loaded fires again each time the view is shown, so every visit refreshes the inventory
        // and restarts polling; Unloaded stops the timer so hidden views do not keep calling
        // XInput.
        Loaded += (_, _) => { Refresh(); inputTimer.Start(); };
        Unloaded += (_, _) => inputTimer.Stop();
        inputTimer.Tick += (_, _) => RefreshLiveInput();
    }

    public void Refresh()
    {
        var devices = DeviceService.Read();
        DeviceList.ItemsSource = devices;
        CountText.Text = LocalizationService.IsSpanish ? $"{devices.Count} dispositivos" : $"{devices.Count} devices";
        MouseName.Text = devices.FirstOrDefault(device => device.Category == "Mouse")?.Name ?? (LocalizationService.IsSpanish ? "Mouse no reportado" : "No mouse reported");
        KeyboardName.Text = devices.FirstOrDefault(device => device.Category == "Keyboard")?.Name ?? (LocalizationService.IsSpanish ? "Teclado no reportado" : "No keyboard reported");
        // The first device in the Controller category fills the name and badge here, but
        // RefreshLiveInput overwrites both while an XInput pad answers.
        var controller = devices.FirstOrDefault(device => device.Category == "Controller");
        ControllerName.Text = controller?.Name ?? (LocalizationService.IsSpanish ? "Control no detectado" : "No controller detected");
        ControllerBadge.Text = controller is null ? (LocalizationService.IsSpanish ? "OPCIONAL" : "OPTIONAL") : (LocalizationService.IsSpanish ? "DETECTADO" : "DETECTED");

        var summary = DeviceService.ReadSummary();
        DisplayText.Text = summary.Display;
        AudioText.Text = summary.Audio;
        PointerStateText.Text = TranslateSummary(summary.Pointer);
        KeyboardStateText.Text = summary.Keyboard;
        ProblemDevicesText.Text = LocalizationService.IsSpanish ? $"{summary.ProblemDevices} dispositivos con alerta" : $"{summary.ProblemDevices} devices with alerts";
        status(LocalizationService.IsSpanish ? $"Inventario actualizado • {devices.Count} entradas" : $"Device inventory refreshed • {devices.Count} entries");
        // Calling this also resets the mouse rate window, so a manual refresh shortly after a tick
        // reports a rate over less than a second.
        RefreshLiveInput();
    }

    private void RefreshLiveInput()
    {
        // The rate is clamped at zero; a count of 340 at the last call and 395 now shows 55/s.
        var rate = Math.Max(0, mouseEvents - previousMouseEvents);
        previousMouseEvents = mouseEvents;
        MouseRateText.Text = LocalizationService.IsSpanish ? $"Eventos observados: {rate}/s" : $"Observed events: {rate}/s";
        try
        {
            // Checks XInput user slots 0 to 3 and shows only the first one that returns success
            // (0); disconnected slots return a nonzero code and are skipped.
            for (uint index = 0; index < 4; index++)
            {
                if (XInputGetState(index, out var state) != 0) continue;
                // Stick deflection is the vector length over 32767 as a percentage, capped at 100.
                // With X and Y both at 32767 the raw value is about 141.4, which is shown as
                // 100.0%.
                var left = Math.Min(100, Math.Sqrt(state.Gamepad.ThumbLX * (double)state.Gamepad.ThumbLX + state.Gamepad.ThumbLY * (double)state.Gamepad.ThumbLY) / 32767 * 100);
                var right = Math.Min(100, Math.Sqrt(state.Gamepad.ThumbRX * (double)state.Gamepad.ThumbRX + state.Gamepad.ThumbRY * (double)state.Gamepad.ThumbRY) / 32767 * 100);
                ControllerBadge.Text = LocalizationService.IsSpanish ? "XINPUT ACTIVO" : "XINPUT ACTIVE";
                ControllerName.Text = LocalizationService.IsSpanish ? $"Control XInput #{index + 1}" : $"XInput controller #{index + 1}";
                // Triggers are bytes from 0 to 255, so a reading of 128 shows as 50%.
                ControllerDetailText.Text = $"L {left:0.0}% • R {right:0.0}% • LT {state.Gamepad.LeftTrigger / 255.0 * 100:0}% • RT {state.Gamepad.RightTrigger / 255.0 * 100:0}%";
                return;
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        // Reached when no slot answers or xinput1_4.dll or its entry point is missing; the name
        // and badge keep whatever was last written.
        ControllerDetailText.Text = LocalizationService.IsSpanish ? "Sin estado XInput activo" : "No active XInput state";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();
    private void MouseTestArea_MouseMove(object sender, MouseEventArgs e)
    {
        mouseEvents++;
        MouseEventsText.Text = LocalizationService.IsSpanish ? $"{mouseEvents:N0} eventos" : $"{mouseEvents:N0} events";
    }

    /// <summary>
    /// Giving the clicked Border focus makes key presses route to it, so the keyboard test counts
    /// them.
    /// </summary>
    private void KeyboardArea_MouseDown(object sender, MouseButtonEventArgs e) => ((Border)sender).Focus();

    private void KeyboardTest_KeyDown(object sender, KeyEventArgs e)
    {
        keyEvents++;
        KeyEventsText.Text = LocalizationService.IsSpanish ? $"{keyEvents:N0} eventos • {e.Key}" : $"{keyEvents:N0} events • {e.Key}";
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string uri })
        {
            // UseShellExecute lets the shell resolve a settings URI stored in the button's Tag;
            // any failure is shown as a status message rather than thrown.
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception ex) { status(ex.Message); }
        }
    }

    private void OpenControlPanel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string executable })
        {
            try { Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true }); }
            catch (Exception ex) { status(ex.Message); }
        }
    }

    /// <summary>
    /// Only these two English phrases are translated; any other pointer summary text passes through
    /// unchanged in Spanish mode.
    /// </summary>
    private static string TranslateSummary(string value) => !LocalizationService.IsSpanish
        ? value
        : value.Replace("Acceleration enabled", "Aceleración activada")
            .Replace("1:1 acceleration off", "Aceleración desactivada 1:1");

    /// <summary>
    /// Field order and sizes must match the native XInput gamepad layout because the struct is
    /// filled directly by XInputGetState.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    private struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }
}
