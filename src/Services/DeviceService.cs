/*
 * Lists keyboards, pointing devices and HID-class entries, and summarises the display mode, audio
 * devices, pointer and keyboard settings and the count of faulted devices, using WMI queries and
 * current-user registry reads only. Read fills one list from three sources, removes HID duplicates
 * by name and sorts the result. ReadSummary starts every field with a fallback text and runs each
 * lookup in its own try block, so a failed query leaves just that field at its default. Callers
 * always get partial results rather than exceptions.
 */
using System.Management;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// Category is one of "Keyboard", "Mouse", "Controller" or "HID".
/// </summary>
public sealed record DeviceInfo(
    string Category,
    string Name,
    string Manufacturer,
    string Status,
    string DeviceId);

/// <summary>
/// Every text field is preformatted for display; ProblemDevices stays 0 when its query fails.
/// </summary>
public sealed record DeviceSummary(
    string Display,
    string Audio,
    string Pointer,
    string Keyboard,
    int ProblemDevices);

/// <summary>Reads display, audio, keyboard and pointing devices without changing Windows settings.</summary>
public static class DeviceService
{
    public static IReadOnlyList<DeviceInfo> Read()
    {
        var result = new List<DeviceInfo>();
        ReadQuery(result, "Keyboard", "SELECT Name, Manufacturer, Status, DeviceID FROM Win32_Keyboard");
        ReadQuery(result, "Mouse", "SELECT Name, Manufacturer, Status, DeviceID FROM Win32_PointingDevice");

        try
        {
            using var hidDevices = new ManagementObjectSearcher("SELECT Name, Manufacturer, Status, DeviceID, PNPClass FROM Win32_PnPEntity WHERE PNPClass='HIDClass'");
            foreach (var device in hidDevices.Get())
            {
                string name = device["Name"]?.ToString() ?? string.Empty;
                // The name check also covers keyboards and mice added earlier, so a device listed
                // by both queries appears only once, under its first category. Blank HID names are
                // dropped.
                if (result.Any(d => d.Name == name) || string.IsNullOrWhiteSpace(name)) continue;
                // A case-insensitive substring match: "Xbox Wireless Controller" becomes
                // Controller, and anything without those words stays HID.
                string category = name.Contains("controller", StringComparison.OrdinalIgnoreCase) ||
                                  name.Contains("gamepad", StringComparison.OrdinalIgnoreCase)
                                  ? "Controller" : "HID";
                result.Add(new DeviceInfo(
                    category,
                    name,
                    device["Manufacturer"]?.ToString() ?? "Unknown",
                    device["Status"]?.ToString() ?? "Unknown",
                    device["DeviceID"]?.ToString() ?? string.Empty));
            }
        }
        catch
        {
            // HID enumeration varies with Windows edition and driver policy.
        }

        // Sorting by category groups the list as Controller, HID, Keyboard, Mouse, with names in
        // order within each group.
        return result.OrderBy(d => d.Category).ThenBy(d => d.Name).ToArray();
    }

    public static DeviceSummary ReadSummary()
    {
        string display = "Not reported";
        string audio = "Not reported";
        string pointer = "Windows default";
        string keyboard = "Windows default";
        int problems = 0;

        try
        {
            using var search = new ManagementObjectSearcher("SELECT CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController");
            // Adapters without an active mode report a null or zero width and are skipped; the
            // first active one gives text such as "1920 × 1080 • 144 Hz".
            var row = search.Get().Cast<ManagementObject>().FirstOrDefault(row => Convert.ToInt32(row["CurrentHorizontalResolution"] ?? 0) > 0);
            if (row is not null) display = $"{row["CurrentHorizontalResolution"]} × {row["CurrentVerticalResolution"]} • {row["CurrentRefreshRate"]} Hz";
        }
        catch { }

        try
        {
            using var search = new ManagementObjectSearcher("SELECT Name, Status FROM Win32_SoundDevice");
            // Only devices whose status is "OK" count; the text shows that count and the first
            // one's name, for example "2 active • Speakers".
            var active = search.Get().Cast<ManagementObject>().Where(item => item["Status"]?.ToString()?.Equals("OK", StringComparison.OrdinalIgnoreCase) == true).ToArray();
            audio = active.Length == 0 ? "No active audio device" : $"{active.Length} active • {active[0]["Name"]}";
        }
        catch { }

        try
        {
            // Every entity with a nonzero error code counts, whatever the code.
            using var search = new ManagementObjectSearcher("SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            problems = search.Get().Count;
        }
        catch { }

        try
        {
            using var mouse = Registry.CurrentUser.OpenSubKey(@"Control Panel\Mouse");
            // A missing key or any value other than "0" is reported as acceleration enabled.
            pointer = mouse?.GetValue("MouseSpeed")?.ToString() == "0" ? "1:1 acceleration off" : "Acceleration enabled";
            using var keys = Registry.CurrentUser.OpenSubKey(@"Control Panel\Keyboard");
            // The raw registry values are shown unconverted, with a dash for each missing value.
            keyboard = $"Delay {keys?.GetValue("KeyboardDelay") ?? "—"} • Speed {keys?.GetValue("KeyboardSpeed") ?? "—"}";
        }
        catch { }

        return new DeviceSummary(display, audio, pointer, keyboard, problems);
    }

    /// <summary>
    /// Appends rows under the given category. A query that fails adds nothing further, but rows
    /// added before the failure stay. Null names become "Unknown" here, and these rows are not
    /// checked for duplicates.
    /// </summary>
    private static void ReadQuery(List<DeviceInfo> result, string category, string query)
    {
        try
        {
            using var search = new ManagementObjectSearcher(query);
            foreach (var device in search.Get())
                result.Add(new DeviceInfo(
                    category,
                    device["Name"]?.ToString() ?? "Unknown",
                    device["Manufacturer"]?.ToString() ?? "Unknown",
                    device["Status"]?.ToString() ?? "Unknown",
                    device["DeviceID"]?.ToString() ?? string.Empty));
        }
        catch { }
    }
}
