/*
 * Lists the installed programs (desktop programs from the uninstall registry keys of the machine
 * and the user, in both registry views, and Microsoft Store packages through PowerShell), runs the
 * registered uninstaller or removes the package, and finds and deletes the leftovers named after
 * the app: its install folder and its folders in AppData and ProgramData. Startup entries and
 * scheduled tasks are reported only. A drive root, a Windows or user folder, a folder shared by
 * vendors (Microsoft, Common Files, Packages...) or one holding another registered app is never
 * offered.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Services;

public sealed class AppUninstallerService
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StoreKind = "Microsoft Store";
    /// <summary>
    /// Folder names that several products share; such a folder is never a leftover of one app.
    /// </summary>
    private static readonly HashSet<string> SharedNames = new(StringComparer.OrdinalIgnoreCase)
        { "Microsoft", "Windows", "Common Files", "Microsoft Shared", "Packages", "Programs", "WindowsApps", "Temp" };
    /// <summary>
    /// The last list read, so a folder that still holds another registered app counts as shared.
    /// </summary>
    private IReadOnlyList<InstalledApp> installed = Array.Empty<InstalledApp>();

    /// <summary>
    /// Raised with the app's name once its uninstaller has started, so the host can step aside for
    /// the uninstaller's window. Store packages are removed without a window and do not raise it.
    /// </summary>
    public event Action<string>? ExternalProcessStarted;

    public Task<IReadOnlyList<InstalledApp>> ReadInstalledAsync() => Task.Run(async () =>
    {
        var apps = ReadDesktopApps();
        apps.AddRange(await ReadStorePackagesAsync());
        installed = apps.DistinctBy(app => app.Id, StringComparer.OrdinalIgnoreCase).OrderBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        return installed;
    });

    /// <summary>
    /// Entries without a name or an uninstaller, system components and updates listed under their
    /// product are left out. Ids name the hive and view, so the user key read through both views
    /// collapses to one entry.
    /// </summary>
    private static List<InstalledApp> ReadDesktopApps()
    {
        var apps = new List<InstalledApp>();
        var sources = new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, Environment.Is64BitOperatingSystem ? "HKLM32" : "HKLM"),
            (RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU"),
            (RegistryHive.CurrentUser, RegistryView.Registry32, "HKCU")
        };
        foreach (var (hive, view, label) in sources)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(UninstallKey);
                if (key is null) continue;
                foreach (var name in key.GetSubKeyNames())
                {
                    using var entry = key.OpenSubKey(name);
                    if (entry is null) continue;
                    var displayName = Text(entry, "DisplayName");
                    var uninstall = Text(entry, "UninstallString");
                    var quiet = Text(entry, "QuietUninstallString");
                    if (displayName.Length == 0 || (uninstall.Length == 0 && quiet.Length == 0)) continue;
                    if ((entry.GetValue("SystemComponent") is int component && component == 1) || Text(entry, "ParentKeyName").Length > 0) continue;
                    // EstimatedSize is in KB.
                    var bytes = entry.GetValue("EstimatedSize") is int size ? (uint)size * 1024L : 0;
                    apps.Add(new InstalledApp($"{label}\\{name}", displayName, Text(entry, "Publisher"), Text(entry, "DisplayVersion"), Text(entry, "InstallLocation").Trim('"'), uninstall, quiet, bytes, "Desktop"));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException) { }
        }
        return apps;
    }

    private static string Text(RegistryKey key, string name) => key.GetValue(name)?.ToString()?.Trim() ?? string.Empty;

    /// <summary>
    /// Removable packages of the current user: no frameworks, no system-signed or non-removable
    /// ones. Their size is the size of their install folder. PowerShell missing or failing gives
    /// no packages.
    /// </summary>
    private static async Task<List<InstalledApp>> ReadStorePackagesAsync()
    {
        const string script = "$items = @(Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.NonRemovable -and $_.SignatureKind -ne 'System' } | ForEach-Object { [pscustomobject]@{ Name = [string]$_.Name; PackageFullName = [string]$_.PackageFullName; Publisher = [string]$_.Publisher; Version = [string]$_.Version; InstallLocation = [string]$_.InstallLocation } }); ConvertTo-Json -InputObject $items -Compress";
        var apps = new List<InstalledApp>();
        try
        {
            var (code, output, _) = await RunPowerShellAsync(script);
            if (code != 0 || string.IsNullOrWhiteSpace(output)) return apps;
            using var json = JsonDocument.Parse(output);
            foreach (var package in json.RootElement.EnumerateArray())
            {
                string Value(string name) => package.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;
                var fullName = Value("PackageFullName");
                var location = Value("InstallLocation");
                // The publisher is a distinguished name; its CN part is the readable name.
                var publisher = Regex.Match(Value("Publisher"), @"CN=(""[^""]*""|[^,]*)").Groups[1].Value.Trim('"');
                apps.Add(new InstalledApp("Store\\" + fullName, Value("Name"), publisher, Value("Version"), location, string.Empty, string.Empty, FolderSize(location), StoreKind, fullName));
            }
        }
        catch (Exception exception) when (exception is Win32Exception or JsonException or InvalidOperationException or IOException) { }
        return apps;
    }

    /// <summary>
    /// Desktop programs run the quiet uninstall string when one is registered, otherwise the plain
    /// one; an MSI "/I" (change) command is turned into "/X" (remove). Store apps are removed with
    /// Remove-AppxPackage, and a failed removal counts as not started so its error is shown.
    /// </summary>
    public async Task<(bool started, int code, string message)> UninstallAsync(InstalledApp app)
    {
        if (app.Kind == StoreKind)
        {
            try
            {
                var (code, _, error) = await RunPowerShellAsync("Remove-AppxPackage -Package '" + app.PackageFullName.Replace("'", "''") + "' -ErrorAction Stop");
                return code == 0 ? (true, 0, app.Name + " package removed") : (false, code, string.IsNullOrWhiteSpace(error) ? "Windows could not remove the package " + app.Name : error.Trim());
            }
            catch (Win32Exception exception) { return (false, exception.NativeErrorCode, exception.Message); }
        }
        var command = string.IsNullOrWhiteSpace(app.QuietUninstallString) ? app.UninstallString : app.QuietUninstallString;
        if (string.IsNullOrWhiteSpace(command)) return (false, -1, "No uninstaller is registered for " + app.Name);
        var (file, arguments) = SplitCommand(command);
        if (Path.GetFileNameWithoutExtension(file).Equals("msiexec", StringComparison.OrdinalIgnoreCase))
            arguments = Regex.Replace(arguments, @"(^|\s)/I(?=\s*\{)", "$1/X", RegexOptions.IgnoreCase);
        try
        {
            // Shell execution lets an uninstaller that asks for elevation raise its prompt.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = true };
            if (Path.IsPathRooted(file)) info.WorkingDirectory = Path.GetDirectoryName(file) ?? string.Empty;
            using var process = Process.Start(info);
            if (process is null) return (false, -1, "Windows did not start the uninstaller of " + app.Name);
            ExternalProcessStarted?.Invoke(app.Name);
            await process.WaitForExitAsync();
            return (true, process.ExitCode, $"The uninstaller of {app.Name} ended with code {process.ExitCode}");
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) { return (false, 1223, "Administrator approval was cancelled."); }
        catch (Exception exception) { return (false, -1, exception.Message); }
    }

    /// <summary>
    /// A quoted program ends at its closing quote; an unquoted one at ".exe" (paths with spaces are
    /// often registered unquoted), or else at the first space.
    /// </summary>
    private static (string File, string Arguments) SplitCommand(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            if (end > 0) return (command[1..end], command[(end + 1)..].Trim());
        }
        var exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0) return (command[..(exe + 4)], command[(exe + 4)..].Trim());
        var space = command.IndexOf(' ');
        return space > 0 ? (command[..space], command[(space + 1)..].Trim()) : (command, string.Empty);
    }

    /// <summary>
    /// Runs a script hidden, passed encoded so no quoting can break it, and returns its exit code
    /// with its output and errors. Throws Win32Exception where PowerShell is missing.
    /// </summary>
    private static async Task<(int Code, string Output, string Error)> RunPowerShellAsync(string script)
    {
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("[Console]::OutputEncoding = [Text.Encoding]::UTF8; " + script));
        var info = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        using var process = Process.Start(info) ?? throw new Win32Exception("PowerShell did not start");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }

    /// <summary>
    /// Looks for the install folder, the Store package's data folder, and folders named after the
    /// app (its install folder's name unless generic or version-like, or its display name without
    /// version) in Roaming, Local and LocalLow AppData and ProgramData, directly or under its
    /// vendor's folder. Run values that start it or are named after it, and Startup shortcuts and
    /// scheduled tasks named after it, come as report-only items.
    /// </summary>
    public IReadOnlyList<ResidualFolder> FindResidualFolders(InstalledApp app)
    {
        var found = new List<ResidualFolder>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddFolder(string path, string kind, string reason, string confidence = "High")
        {
            if (!Path.IsPathRooted(path) || !Directory.Exists(path)) return;
            path = Normalize(path);
            if (IsProtected(path) || IsShared(path, app) || !seen.Add(path)) return;
            found.Add(new ResidualFolder(path, FolderSize(path), kind, confidence, reason));
        }

        var location = app.InstallLocation.Trim().Trim('"');
        if (location.Length > 0) AddFolder(location, "Install folder", "Registered install location");
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var parts = app.PackageFullName.Split('_');
        if (app.Kind == StoreKind && parts.Length >= 2 && local.Length > 0)
            AddFolder(Path.Combine(local, "Packages", parts[0] + "_" + parts[^1]), "Package data", "Data folder of the package family");

        var folderName = location.Length > 0 ? Path.GetFileName(Normalize(location)) : string.Empty;
        // A generic or version-like install folder (Chrome's ...\Google\Chrome\Application, "bin",
        // "1.2.3") names no product.
        if (Regex.IsMatch(folderName, @"^(application|app|bin|x64|x86|current|v?\d+(\.\d+)*)$", RegexOptions.IgnoreCase)) folderName = string.Empty;
        var names = ProductNames(app, folderName);
        var vendors = new[] { location.Length > 0 ? Path.GetFileName(Path.GetDirectoryName(Normalize(location))) ?? string.Empty : string.Empty, app.Publisher.Trim() }
            .Where(vendor => vendor.Length > 0 && !SharedNames.Contains(vendor) && vendor.IndexOfAny(Path.GetInvalidFileNameChars()) < 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var roots = new[]
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AppData"),
            (local, "Local AppData"),
            (local.Length > 0 ? Path.Combine(Path.GetDirectoryName(local) ?? local, "LocalLow") : string.Empty, "LocalLow AppData"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProgramData")
        };
        foreach (var (root, kind) in roots.Where(root => root.Item1.Length > 0))
        {
            foreach (var name in names)
            {
                // A match on the install folder's name is surer than one on the display name.
                var confidence = name.Equals(folderName, StringComparison.OrdinalIgnoreCase) ? "High" : "Medium";
                AddFolder(Path.Combine(root, name), kind, $"Folder named {name} in {kind}", confidence);
                foreach (var vendor in vendors) AddFolder(Path.Combine(root, vendor, name), kind, $"Folder {vendor}\\{name} in {kind}", confidence);
            }
        }

        FindStartupEntries(app, location, names, found);
        FindScheduledTasks(names, found);
        return found;
    }

    /// <summary>
    /// The install folder's own name and the display name with a trailing "(x64)"-like note and
    /// version removed, so "Widget Studio 2.1 (x64)" gives "Widget Studio". Names too short or
    /// shared by vendors are dropped.
    /// </summary>
    private static string[] ProductNames(InstalledApp app, string folderName)
    {
        var display = app.Name;
        for (var previous = string.Empty; previous != display;)
        {
            previous = display;
            display = Regex.Replace(display, @"\s*(\([^)]*\)|v?\d+(\.\d+)+)\s*$", string.Empty, RegexOptions.IgnoreCase);
        }
        return new[] { folderName, display.Trim() }
            .Where(name => name.Length >= 3 && !SharedNames.Contains(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static void FindStartupEntries(InstalledApp app, string location, string[] names, List<ResidualFolder> found)
    {
        foreach (var (hive, label) in new[] { (RegistryHive.CurrentUser, "HKCU"), (RegistryHive.LocalMachine, "HKLM") })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                using var run = root.OpenSubKey(RunKey);
                if (run is null) continue;
                foreach (var value in run.GetValueNames())
                {
                    var command = run.GetValue(value)?.ToString() ?? string.Empty;
                    var startsApp = location.Length > 0 && command.Contains(Normalize(location), StringComparison.OrdinalIgnoreCase);
                    if (startsApp || names.Contains(value, StringComparer.OrdinalIgnoreCase))
                        found.Add(new ResidualFolder($"{label}\\{RunKey}\\{value}", 0, "Startup entry", startsApp ? "High" : "Medium", "Run value: " + command, false));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException) { }
        }
        foreach (var startup in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) }.Where(Directory.Exists))
        {
            foreach (var shortcut in Directory.EnumerateFiles(startup).Where(file => names.Contains(Path.GetFileNameWithoutExtension(file), StringComparer.OrdinalIgnoreCase)))
                found.Add(new ResidualFolder(shortcut, new FileInfo(shortcut).Length, "Startup entry", "Medium", "Startup shortcut named after the app", false));
        }
    }

    /// <summary>
    /// Task files whose name contains the app's name; reading the tasks folder may need elevation,
    /// and without it no task is reported.
    /// </summary>
    private static void FindScheduledTasks(string[] names, List<ResidualFolder> found)
    {
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var tasks = system.Length > 0 ? Path.Combine(system, "Tasks") : string.Empty;
        if (!Directory.Exists(tasks)) return;
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var task in Directory.EnumerateFiles(tasks, "*", options))
            {
                if (names.Any(name => Path.GetFileName(task).Contains(name, StringComparison.OrdinalIgnoreCase)))
                    found.Add(new ResidualFolder(task, 0, "Scheduled task", "Medium", "Scheduled task named after the app", false));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes the deletable items, read-only files included. An item already gone counts neither
    /// as removed nor as failed.
    /// </summary>
    public ResidualCleanupResult DeleteResidualFolders(IEnumerable<ResidualFolder> items)
    {
        int removed = 0, failed = 0;
        long bytes = 0;
        foreach (var item in items.Where(item => item.CanDelete))
        {
            try
            {
                if (Directory.Exists(item.Path))
                {
                    foreach (var file in Directory.EnumerateFiles(item.Path, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                        File.SetAttributes(file, FileAttributes.Normal);
                    Directory.Delete(item.Path, true);
                }
                else if (File.Exists(item.Path)) File.Delete(item.Path);
                else continue;
                removed++;
                bytes += item.Bytes;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { failed++; }
        }
        return new ResidualCleanupResult(removed, failed, bytes);
    }

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool IsInside(string path, string folder) =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drive roots, the Windows folder and all inside it, the user and program folders themselves,
    /// anything inside a WindowsApps folder and folders with a shared name.
    /// </summary>
    private static bool IsProtected(string path)
    {
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path) ?? string.Empty), path, StringComparison.OrdinalIgnoreCase)) return true;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length > 0 && (IsInside(path, windows) || path.Equals(Normalize(windows), StringComparison.OrdinalIgnoreCase))) return true;
        if (SharedNames.Contains(Path.GetFileName(path)) || path.Split(Path.DirectorySeparatorChar).Contains("WindowsApps", StringComparer.OrdinalIgnoreCase)) return true;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folders = Enum.GetValues<Environment.SpecialFolder>().Select(Environment.GetFolderPath)
            .Concat(new[] { Path.GetTempPath(), profile.Length > 0 ? Path.GetDirectoryName(profile) ?? string.Empty : string.Empty, profile.Length > 0 ? Path.Combine(profile, "Downloads") : string.Empty, local.Length > 0 ? Path.Combine(Path.GetDirectoryName(local) ?? local, "LocalLow") : string.Empty });
        return folders.Where(folder => folder.Length > 0).Any(folder => Normalize(folder).Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A folder is shared when another app of the last list read is installed in it or below it.
    /// </summary>
    private bool IsShared(string path, InstalledApp app) =>
        installed.Any(other => !other.Id.Equals(app.Id, StringComparison.OrdinalIgnoreCase) && other.InstallLocation.Trim().Trim('"') is { Length: > 0 } place && Path.IsPathRooted(place)
            && (Normalize(place).Equals(path, StringComparison.OrdinalIgnoreCase) || IsInside(Normalize(place), path)));

    /// <summary>
    /// Total size of the files below a folder, skipping what cannot be read and not following
    /// links; zero for a missing folder.
    /// </summary>
    private static long FolderSize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return 0;
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            return new DirectoryInfo(path).EnumerateFiles("*", options).Sum(file => file.Length);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return 0; }
    }
}
