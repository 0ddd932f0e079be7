/*
 * Every system change of the program goes through here so that it can be undone. Before a
 * registry value or the active power scheme is changed, its value as it was (or the fact that it
 * did not exist) is recorded as a RollbackEntry and saved to rollback.json in the app's AppData
 * folder, and only then is the new value written. A value is recorded once: later changes keep
 * the first record, so restoring always returns to the state before the program touched it.
 * Restoring writes the recorded value back, deletes a value that did not exist, or reactivates the
 * recorded scheme, and drops the entry. Changed is raised after each change, on the caller's
 * thread.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// Hive is "HKCU" or "HKLM". Value is the prior value as text (numbers in decimal, MultiString
/// lines joined by newlines, Binary in hex), null when it did not exist. Kind is the registry value
/// kind of the prior value (for a value that did not exist, the kind being written), or
/// "PowerPlan" for the active power scheme, whose Value is the scheme id.
/// </summary>
public sealed record RollbackEntry(string Group, string Hive, string SubKey, string Name, string? Value, bool Existed, string Kind, DateTime CapturedAt);

public sealed class RollbackService
{
    private const string PowerPlanKind = "PowerPlan";
    /// <summary>
    /// Where Windows keeps the active scheme; power plan entries carry it as their path.
    /// </summary>
    private const string PowerSchemesKey = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
    private const string ActiveSchemeName = "ActivePowerScheme";
    private readonly string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio", "rollback.json");
    /// <summary>
    /// Guards entries and the file; the setters may run on worker threads while a view reads.
    /// </summary>
    private readonly object gate = new();
    private List<RollbackEntry> entries = new();

    public event EventHandler? Changed;
    /// <summary>
    /// Raised at the end of every RestoreAll, after Changed.
    /// </summary>
    public event EventHandler? AllRestored;

    /// <summary>
    /// Entries kept by the last run are loaded; a missing or unreadable file gives an empty list.
    /// </summary>
    public RollbackService()
    {
        try
        {
            if (File.Exists(filePath)) entries = JsonSerializer.Deserialize<List<RollbackEntry>>(File.ReadAllText(filePath)) ?? new();
        }
        catch { entries = new(); }
    }

    /// <summary>
    /// A copy in capture order.
    /// </summary>
    public IReadOnlyList<RollbackEntry> Entries
    {
        get { lock (gate) return entries.ToArray(); }
    }

    /// <summary>
    /// How many entries the last RestoreAll could not restore; they stay in the list.
    /// </summary>
    public int LastRestoreFailures { get; private set; }
    /// <summary>
    /// True when the last RestoreAll wrote registry values back: Windows reads many of them at
    /// sign-in or when Explorer starts, while a power scheme takes effect at once.
    /// </summary>
    public bool LastRestoreNeedsRefresh { get; private set; }

    /// <summary>
    /// Records and writes a value under HKEY_CURRENT_USER, creating the key when missing.
    /// </summary>
    public void SetCurrentUser(string group, string subKey, string name, object value, RegistryValueKind kind) =>
        SetValue(group, "HKCU", subKey, name, value, kind);

    /// <summary>
    /// Records and writes a value under HKEY_LOCAL_MACHINE. Without administrator rights the write
    /// throws UnauthorizedAccessException, which reaches the caller; the record made for it is
    /// dropped again.
    /// </summary>
    public void SetLocalMachine(string group, string subKey, string name, object value, RegistryValueKind kind) =>
        SetValue(group, "HKLM", subKey, name, value, kind);

    /// <summary>
    /// Records and deletes a value under HKEY_CURRENT_USER; a value that is not there is left
    /// alone and nothing is recorded.
    /// </summary>
    public void DeleteCurrentUser(string group, string subKey, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKey, true);
        if (key?.GetValue(name) is null) return;
        var added = Record(group, "HKCU", subKey, name, key, RegistryValueKind.String);
        try { key.DeleteValue(name, false); }
        catch { Drop(added); throw; }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Records the active scheme and activates the given one; false, with nothing recorded, when
    /// Windows refuses the scheme.
    /// </summary>
    public bool SetPowerPlan(string group, Guid plan)
    {
        var active = PowerPlanService.GetActiveScheme();
        var added = Add(new RollbackEntry(group, "HKLM", PowerSchemesKey, ActiveSchemeName, active?.ToString(), active is not null, PowerPlanKind, DateTime.Now));
        if (!PowerPlanService.SetActiveScheme(plan))
        {
            Drop(added);
            return false;
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// The value as it is now, in the same text form as Value; null when it is absent or cannot be
    /// read.
    /// </summary>
    public string? ReadCurrent(RollbackEntry entry)
    {
        try
        {
            if (entry.Kind == PowerPlanKind) return PowerPlanService.GetActiveScheme()?.ToString();
            using var key = Root(entry.Hive).OpenSubKey(entry.SubKey);
            return ToText(key?.GetValue(entry.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
        }
        catch { return null; }
    }

    /// <summary>
    /// Puts the prior value back and drops the entry; false, keeping the entry, when that fails.
    /// </summary>
    public bool Restore(RollbackEntry entry)
    {
        if (!TryRestore(entry)) return false;
        Drop(entry);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Restores every entry, newest first, and returns how many were restored; the ones that fail
    /// are counted in LastRestoreFailures and kept.
    /// </summary>
    public int RestoreAll()
    {
        var all = Entries;
        var restored = 0;
        var failures = 0;
        var needsRefresh = false;
        for (var index = all.Count - 1; index >= 0; index--)
        {
            var entry = all[index];
            if (!TryRestore(entry))
            {
                failures++;
                continue;
            }
            Drop(entry);
            restored++;
            needsRefresh |= entry.Kind != PowerPlanKind;
        }
        LastRestoreFailures = failures;
        LastRestoreNeedsRefresh = needsRefresh;
        Changed?.Invoke(this, EventArgs.Empty);
        AllRestored?.Invoke(this, EventArgs.Empty);
        return restored;
    }

    private void SetValue(string group, string hive, string subKey, string name, object value, RegistryValueKind kind)
    {
        var root = Root(hive);
        RollbackEntry? added;
        using (var current = root.OpenSubKey(subKey)) added = Record(group, hive, subKey, name, current, kind);
        try
        {
            using var key = root.CreateSubKey(subKey, true);
            key.SetValue(name, value, kind);
        }
        catch
        {
            Drop(added);
            throw;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads the prior value from key (null for a missing key) and records it; kind is the kind
    /// about to be written, kept for a value that did not exist.
    /// </summary>
    private RollbackEntry? Record(string group, string hive, string subKey, string name, RegistryKey? key, RegistryValueKind kind)
    {
        var prior = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        var priorKind = prior is null ? kind : key!.GetValueKind(name);
        return Add(new RollbackEntry(group, hive, subKey, name, ToText(prior), prior is not null, priorKind.ToString(), DateTime.Now));
    }

    /// <summary>
    /// Adds and saves the entry unless the same value (hive, key and name, ignoring case) is
    /// already recorded; returns the added entry or null. A failed save removes it again and
    /// throws, so nothing is written without its record on disk.
    /// </summary>
    private RollbackEntry? Add(RollbackEntry entry)
    {
        lock (gate)
        {
            if (entries.Any(item => string.Equals(item.Hive, entry.Hive, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(item.SubKey, entry.SubKey, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(item.Name, entry.Name, StringComparison.OrdinalIgnoreCase)))
                return null;
            entries.Add(entry);
            try { Save(); }
            catch
            {
                entries.Remove(entry);
                throw;
            }
        }
        return entry;
    }

    /// <summary>
    /// Removes the entry and saves. A save that fails here is skipped: the entry comes back at the
    /// next start, and restoring it again writes the same prior value.
    /// </summary>
    private void Drop(RollbackEntry? entry)
    {
        if (entry is null) return;
        lock (gate)
        {
            entries.Remove(entry);
            try { Save(); }
            catch { }
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A power plan entry reactivates its scheme (one recorded without an active scheme has
    /// nothing to restore); a value that did not exist is deleted; any other value is written back
    /// with its own kind. Any failure gives false.
    /// </summary>
    private static bool TryRestore(RollbackEntry entry)
    {
        try
        {
            if (entry.Kind == PowerPlanKind)
                return !entry.Existed || Guid.TryParse(entry.Value, out var plan) && PowerPlanService.SetActiveScheme(plan);
            var root = Root(entry.Hive);
            if (!entry.Existed)
            {
                using var existing = root.OpenSubKey(entry.SubKey, true);
                existing?.DeleteValue(entry.Name, false);
                return true;
            }
            var kind = Enum.Parse<RegistryValueKind>(entry.Kind);
            using var key = root.CreateSubKey(entry.SubKey, true);
            key.SetValue(entry.Name, FromText(entry.Value!, kind), kind);
            return true;
        }
        catch { return false; }
    }

    private static RegistryKey Root(string hive) => hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;

    private static string? ToText(object? value) => value switch
    {
        null => null,
        string[] lines => string.Join("\n", lines),
        byte[] bytes => Convert.ToHexString(bytes),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    private static object FromText(string text, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.DWord => int.Parse(text, CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => long.Parse(text, CultureInfo.InvariantCulture),
        RegistryValueKind.MultiString => text.Split('\n'),
        RegistryValueKind.Binary or RegistryValueKind.None => Convert.FromHexString(text),
        _ => text
    };
}
