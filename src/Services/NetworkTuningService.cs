/*
 * Tunes one network adapter for the Network page. The per-interface latency values, and network
 * throttling when asked, are written through RollbackService, so the Rollback Center can undo
 * them. The DNS presets, turning large send offload (LSO) off and putting an adapter back run
 * netsh and PowerShell in an elevated process, whose exit code is returned. Before the first of
 * those changes to an adapter, its static DNS servers and LSO state are saved in
 * network-adapter-backup.json in the AppData folder; RestoreAdapterAsync puts that state back.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// Id is the interface GUID under which Windows keeps the adapter's TCP/IP settings; Name is the
/// interface alias that netsh and PowerShell take, and what the adapter list shows.
/// </summary>
public sealed record NetworkAdapterChoice(string Id, string Name)
{
    public override string ToString() => Name;
}

public sealed class NetworkTuningService
{
    /// <summary>
    /// An adapter's state before the first change: its static DNS servers (none when they came from
    /// DHCP) and its LSO keyword values, "1" or "0", or null when the driver has no such keyword.
    /// </summary>
    private sealed record NetworkAdapterBackup(string Name, string[] DnsServers, string? LsoIPv4, string? LsoIPv6);

    private const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
    /// <summary>
    /// The device class of network adapters; each numbered subkey is one adapter's driver settings.
    /// </summary>
    private const string AdapterClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    private readonly string backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio", "network-adapter-backup.json");

    /// <summary>
    /// The adapters that are up, leaving out loopback and tunnels.
    /// </summary>
    public Task<IReadOnlyList<NetworkAdapterChoice>> ReadAdaptersAsync() => Task.Run<IReadOnlyList<NetworkAdapterChoice>>(() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                              adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(adapter => new NetworkAdapterChoice(adapter.Id, adapter.Name))
            .ToArray());

    /// <summary>
    /// Acknowledges every TCP segment at once and turns Nagle's delay off on the adapter's
    /// interface; with disableThrottling, also lifts the multimedia scheduler's network throttling.
    /// Writing HKLM without administrator rights throws UnauthorizedAccessException.
    /// </summary>
    public Task ApplyLatencyRegistryAsync(NetworkAdapterChoice adapter, RollbackService rollback, bool disableThrottling) => Task.Run(() =>
    {
        var group = "Network latency • " + adapter.Name;
        rollback.SetLocalMachine(group, InterfacesKey + adapter.Id, "TcpAckFrequency", 1, RegistryValueKind.DWord);
        rollback.SetLocalMachine(group, InterfacesKey + adapter.Id, "TCPNoDelay", 1, RegistryValueKind.DWord);
        // 0xFFFFFFFF turns throttling off; as a DWORD it is written as the int -1.
        if (disableThrottling)
            rollback.SetLocalMachine("Network throttling", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF), RegistryValueKind.DWord);
    });

    public async Task<int> SetDnsAsync(NetworkAdapterChoice adapter, string primary, string secondary)
    {
        await Task.Run(() => Backup(adapter));
        return await RunElevatedAsync("cmd.exe", "/c " + DnsCommand(adapter.Name, [primary, secondary]));
    }

    public async Task<int> DisableLsoAsync(NetworkAdapterChoice adapter)
    {
        await Task.Run(() => Backup(adapter));
        return await RunElevatedAsync("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -Command \"Disable-NetAdapterLso -Name '{Quote(adapter.Name)}' -ErrorAction Stop\"");
    }

    /// <summary>
    /// Puts back the DNS servers and LSO state saved before the first change; -2 when nothing was
    /// saved for this adapter.
    /// </summary>
    public async Task<int> RestoreAdapterAsync(NetworkAdapterChoice adapter)
    {
        if (!ReadBackups().TryGetValue(adapter.Id, out var backup)) return -2;
        var command = DnsCommand(adapter.Name, backup.DnsServers);
        var lso = new[] { ("IPv4Enabled", backup.LsoIPv4), ("IPv6Enabled", backup.LsoIPv6) }
            .Where(value => value.Item2 is not null)
            .Select(value => $" -{value.Item1} ${value.Item2 == "1"}")
            .ToArray();
        if (lso.Length > 0)
            command += $" && powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"Set-NetAdapterLso -Name '{Quote(adapter.Name)}'{string.Concat(lso)} -ErrorAction Stop\"";
        return await RunElevatedAsync("cmd.exe", "/c " + command);
    }

    /// <summary>
    /// netsh commands joined with &amp;&amp;: the first server replaces the list and the others are
    /// added in order; with no servers the adapter takes its DNS from DHCP again.
    /// </summary>
    private static string DnsCommand(string name, string[] servers) => servers.Length == 0
        ? $"netsh interface ipv4 set dnsservers name=\"{name}\" source=dhcp"
        : string.Join(" && ", servers.Select((server, index) => index == 0
            ? $"netsh interface ipv4 set dnsservers name=\"{name}\" static {server} primary validate=no"
            : $"netsh interface ipv4 add dnsservers name=\"{name}\" {server} index={index + 1} validate=no"));

    private static string Quote(string name) => name.Replace("'", "''");

    /// <summary>
    /// Saves the adapter's state unless a backup of it exists already, so a later change never
    /// overwrites the state from before the first one.
    /// </summary>
    private void Backup(NetworkAdapterChoice adapter)
    {
        var backups = ReadBackups();
        if (backups.ContainsKey(adapter.Id)) return;

        using var tcpip = Registry.LocalMachine.OpenSubKey(InterfacesKey + adapter.Id);
        var servers = (tcpip?.GetValue("NameServer") as string ?? string.Empty).Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        string? lsoIPv4 = null, lsoIPv6 = null;
        using var adapters = Registry.LocalMachine.OpenSubKey(AdapterClassKey);
        foreach (var name in adapters?.GetSubKeyNames() ?? [])
        {
            try
            {
                using var driver = adapters!.OpenSubKey(name);
                if (!string.Equals(driver?.GetValue("NetCfgInstanceId") as string, adapter.Id, StringComparison.OrdinalIgnoreCase)) continue;
                lsoIPv4 = driver!.GetValue("*LsoV2IPv4") as string;
                lsoIPv6 = driver.GetValue("*LsoV2IPv6") as string;
                break;
            }
            // The class key's Properties subkey refuses to be opened.
            catch (SecurityException) { }
        }

        backups[adapter.Id] = new(adapter.Name, servers, lsoIPv4, lsoIPv6);
        Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
        File.WriteAllText(backupPath, JsonSerializer.Serialize(backups));
    }

    private Dictionary<string, NetworkAdapterBackup> ReadBackups() => File.Exists(backupPath)
        ? JsonSerializer.Deserialize<Dictionary<string, NetworkAdapterBackup>>(File.ReadAllText(backupPath)) ?? new()
        : new();

    /// <summary>
    /// Runs the command through the shell with the runas verb, which raises the administrator
    /// prompt; declining it throws Win32Exception, which the page reports as cancelled.
    /// </summary>
    private static async Task<int> RunElevatedAsync(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
        if (process is null) return -1;
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}
