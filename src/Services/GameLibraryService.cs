/*
 * Finds the installed games and keeps the user's own changes to that list. Scan reads Steam
 * libraries (libraryfolders.vdf and appmanifest_*.acf), Epic Games manifests, Riot Client
 * metadata, game entries of the uninstall registry and launcher shortcuts (.url) on the desktop
 * and in the Start menu, adds the games picked by hand, merges duplicates, applies executable
 * overrides, drops hidden games and marks those whose process is running (RunningProcessIds names
 * those processes by the same rule). Manual games, hidden games and overrides are kept in
 * game-library.json in the app's AppData folder. Launch starts a game through its launcher URI,
 * its launcher client or its executable.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Services;

public sealed class GameLibraryService
{
    /// <summary>
    /// Executables whose name holds one of these are installers, crash reporters, anti-cheat
    /// services or helpers, never the game itself.
    /// </summary>
    private static readonly string[] HelperMarkers = ["unins", "setup", "install", "redist", "crash", "report", "easyanticheat", "battleye", "beservice", "prereq", "dxsetup", "dotnet", "helper", "updater", "cefprocess", "launcherpatcher"];
    /// <summary>
    /// Uninstall-entry publishers whose products are games; the launchers they also register are
    /// left out by name.
    /// </summary>
    private static readonly Dictionary<string, string> GamePublishers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GOG.com"] = "GOG",
        ["Blizzard Entertainment"] = "Battle.net",
        ["Electronic Arts"] = "EA",
        ["Ubisoft"] = "Ubisoft"
    };
    private static readonly string[] LauncherNames = ["Steam", "Epic Games Launcher", "Riot Client", "Battle.net", "EA app", "Origin", "Ubisoft Connect", "GOG GALAXY"];

    private readonly string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio");
    private readonly object sync = new();

    private string StorePath => Path.Combine(appFolder, "game-library.json");

    public IReadOnlyList<GameRecord> Scan()
    {
        var found = new List<GameRecord>();
        AddFrom(found, ScanSteam);
        AddFrom(found, ScanEpic);
        AddFrom(found, ScanRiot);
        AddFrom(found, ScanUninstallRegistry);
        AddFrom(found, ScanShortcuts);

        LibraryStore store = Load();
        foreach (string exe in store.Manual.Where(File.Exists))
            found.Add(new GameRecord(Path.GetFileNameWithoutExtension(exe), "Manual", Path.GetDirectoryName(exe) ?? string.Empty, false, exe, "Manual"));

        var games = new List<GameRecord>();
        foreach (GameRecord game in found)
        {
            int index = games.FindIndex(existing => SameGame(existing, game));
            if (index < 0)
                games.Add(game);
            else
                games[index] = Merge(games[index], game);
        }

        var (names, paths) = RunningProcesses();
        return games
            .Select(game => store.Overrides.TryGetValue(Key(game), out string? exe) ? game with { ExecutablePath = exe } : game)
            .Where(game => !Identities(game).Any(store.Hidden.Contains))
            .Select(game => game with { IsRunning = IsRunning(game, names, paths) })
            .OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Adds a hand-picked executable; adding a game that was hidden before shows it again.
    /// </summary>
    public void AddManual(string executable)
    {
        string exe = Path.GetFullPath(executable);
        Update(store =>
        {
            if (!store.Manual.Contains(exe, StringComparer.OrdinalIgnoreCase))
                store.Manual.Add(exe);
            store.Hidden.Remove(Normalize(Path.GetDirectoryName(exe)));
            store.Hidden.Remove(Normalize(exe));
        });
    }

    public void SetExecutableOverride(GameRecord game, string executable)
        => Update(store => store.Overrides[Key(game)] = Path.GetFullPath(executable));

    /// <summary>
    /// Removes the game from the library: a hand-added executable is forgotten and the game is
    /// hidden from later scans.
    /// </summary>
    public void Hide(GameRecord game)
        => Update(store =>
        {
            if (game.ExecutablePath is not null)
                store.Manual.RemoveAll(exe => exe.Equals(game.ExecutablePath, StringComparison.OrdinalIgnoreCase));
            store.Hidden.Add(Key(game));
        });

    /// <summary>
    /// The game's real executable: the override, then the known executable, then the best
    /// candidate in the install folder (a shipping build, a name like the game's, the largest
    /// file), never an installer or helper. Null when none exists.
    /// </summary>
    public string? ResolveExecutable(GameRecord game)
    {
        if (Load().Overrides.TryGetValue(Key(game), out string? chosen) && File.Exists(chosen))
            return chosen;
        if (game.ExecutablePath is { } known && File.Exists(known) && !IsHelper(known))
            return known;
        if (!Directory.Exists(game.InstallPath))
            return null;

        string wanted = Letters(game.Name);
        try
        {
            return Directory.EnumerateFiles(game.InstallPath, "*.exe", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 5, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive })
                .Where(path => !IsHelper(path))
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.Name.Contains("shipping", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(file => wanted.Length > 0 && (Letters(Path.GetFileNameWithoutExtension(file.Name)).Contains(wanted) || wanted.Contains(Letters(Path.GetFileNameWithoutExtension(file.Name)))))
                .ThenByDescending(file => file.Length)
                .FirstOrDefault()?.FullName;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the game and tells how: through its launcher URI, its launcher client or its
    /// executable (then the file name is returned).
    /// </summary>
    public string Launch(GameRecord game)
    {
        if (!string.IsNullOrWhiteSpace(game.LaunchTarget))
        {
            var start = new ProcessStartInfo(game.LaunchTarget) { UseShellExecute = true };
            if (game.LaunchKind != "Uri")
            {
                start.Arguments = game.LaunchArguments ?? string.Empty;
                start.WorkingDirectory = Path.GetDirectoryName(game.LaunchTarget) ?? string.Empty;
            }
            Process.Start(start);
            return game.Launcher;
        }

        string exe = ResolveExecutable(game) ?? throw new InvalidOperationException(LocalizationService.IsSpanish
            ? $"No se encontró cómo iniciar {game.Name}"
            : $"No way to start {game.Name} was found");
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty });
        return Path.GetFileName(exe);
    }

    /// <summary>
    /// Existing folders where games keep their settings: folders named after the game, its
    /// install folder, its executable or its Unreal project under Local and Roaming AppData,
    /// Documents, Documents\My Games and Saved Games (for Unreal games, Saved\Config).
    /// </summary>
    public IReadOnlyList<string> FindConfigurationFolders(GameRecord game)
    {
        var names = new List<string> { game.Name, Path.GetFileName(game.InstallPath.TrimEnd('\\', '/')) };
        string? exe = game.ExecutablePath ?? Load().Overrides.GetValueOrDefault(Key(game));
        if (exe is not null)
        {
            names.Add(Regex.Replace(Path.GetFileNameWithoutExtension(exe), "-Win64-Shipping$|-Shipping$", string.Empty, RegexOptions.IgnoreCase));
            // <install>\<Project>\Binaries\Win64\<game>.exe names the Unreal project.
            string? binaries = Path.GetDirectoryName(Path.GetDirectoryName(exe));
            if (string.Equals(Path.GetFileName(binaries), "Binaries", StringComparison.OrdinalIgnoreCase))
                names.Add(Path.GetFileName(Path.GetDirectoryName(binaries)) ?? string.Empty);
        }

        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string[] bases =
        [
            local,
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Path.Combine(documents, "My Games"),
            documents,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games")
        ];

        var folders = new List<string>();
        foreach (string name in names.Select(SafeName).Where(name => name.Length > 1).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // An Unreal game's Saved\Config stands for its whole Local AppData folder, which also
            // holds logs and crash dumps.
            string unreal = Path.Combine(local, name, "Saved", "Config");
            folders.AddRange(bases.Where(root => root.Length > 0).Select(root => root == local && Directory.Exists(unreal) ? unreal : Path.Combine(root, name)));
        }
        return folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Copies every configuration folder into GameBackups\&lt;game&gt;\&lt;date-time&gt; in the
    /// app's folder, each under a name built from its path, and returns the backup folder.
    /// </summary>
    public string BackupConfiguration(GameRecord game)
    {
        IReadOnlyList<string> folders = FindConfigurationFolders(game);
        if (folders.Count == 0)
            throw new InvalidOperationException(LocalizationService.IsSpanish ? "No se encontró una carpeta de configuración conocida" : "No known configuration folder was found");

        string target = Path.Combine(appFolder, "GameBackups", SafeName(game.Name), DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (string folder in folders)
        {
            string label = SafeName(Path.GetRelativePath(profile, folder).Replace(Path.DirectorySeparatorChar, '-'));
            CopyFolder(folder, Path.Combine(target, label));
        }
        return target;
    }

    private static void CopyFolder(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (string folder in Directory.EnumerateDirectories(source))
            CopyFolder(folder, Path.Combine(destination, Path.GetFileName(folder)));
    }

    // ---------- sources ----------

    /// <summary>
    /// A source that fails (a missing folder, an unreadable file, no registry here) leaves the
    /// other sources running; one that yields as it goes keeps what it yielded before failing, one
    /// that builds its list first adds nothing.
    /// </summary>
    private static void AddFrom(List<GameRecord> games, Func<IEnumerable<GameRecord>> source)
    {
        try
        {
            foreach (GameRecord game in source())
                games.Add(game);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Steam's own folder comes from HKCU SteamPath, HKLM InstallPath or the default under
    /// %ProgramFiles(x86)%; every library it lists in libraryfolders.vdf is read, manifests whose
    /// install folder exists are games (the shared redistributables, app 228980, are not).
    /// </summary>
    private static IEnumerable<GameRecord> ScanSteam()
    {
        var roots = new List<string>();
        roots.AddRange(RegistryValues(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath"));
        roots.AddRange(RegistryValues(RegistryHive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"));
        if ((Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Environment.GetEnvironmentVariable("ProgramFiles")) is { Length: > 0 } programFiles)
            roots.Add(Path.Combine(programFiles, "Steam"));

        var libraries = new List<string>();
        foreach (string root in roots.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string list = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(list))
                continue;
            libraries.Add(root);
            foreach (var (key, value) in ParseVdf(File.ReadAllText(list)).Values.OfType<Dictionary<string, object>>().FirstOrDefault() ?? [])
            {
                // Current files hold "N" { "path" "..." }, older ones "N" "path".
                if (value is Dictionary<string, object> entry && entry.GetValueOrDefault("path") is string path)
                    libraries.Add(Normalize(path));
                else if (value is string oldPath && int.TryParse(key, out _))
                    libraries.Add(Normalize(oldPath));
            }
        }

        foreach (string library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string apps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(apps))
                continue;
            foreach (string manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                if (ParseVdf(File.ReadAllText(manifest)).Values.FirstOrDefault() is not Dictionary<string, object> state ||
                    state.GetValueOrDefault("appid") is not string appId || appId == "228980" ||
                    state.GetValueOrDefault("name") is not string name ||
                    state.GetValueOrDefault("installdir") is not string installDir)
                    continue;
                string installPath = Path.Combine(apps, "common", installDir);
                if (Directory.Exists(installPath))
                    yield return new GameRecord(name, "Steam", installPath, false, LaunchTarget: $"steam://rungameid/{appId}", LaunchKind: "Uri");
            }
        }
    }

    /// <summary>
    /// One JSON .item file per Epic Games install under %ProgramData%; unreadable files, incomplete
    /// installs and items not in the games category are skipped.
    /// </summary>
    private static IEnumerable<GameRecord> ScanEpic()
    {
        if (Environment.GetEnvironmentVariable("ProgramData") is not { Length: > 0 } data)
            yield break;
        string manifests = Path.Combine(data, "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifests))
            yield break;
        foreach (string file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            JsonDocument parsed;
            try { parsed = JsonDocument.Parse(File.ReadAllText(file)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { continue; }
            using JsonDocument document = parsed;
            JsonElement item = document.RootElement;
            string Text(string name) => item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
            bool incomplete = item.TryGetProperty("bIsIncompleteInstall", out JsonElement flag) && flag.ValueKind == JsonValueKind.True;
            bool game = !item.TryGetProperty("AppCategories", out JsonElement categories) || categories.ValueKind != JsonValueKind.Array ||
                categories.EnumerateArray().Any(category => category.GetString() == "games");
            string install = Text("InstallLocation");
            if (incomplete || !game || !Directory.Exists(install))
                continue;
            string launch = Text("LaunchExecutable");
            yield return new GameRecord(Text("DisplayName"), "Epic Games", install, false,
                launch.Length > 0 ? Normalize(Path.Combine(install, launch)) : null,
                LaunchTarget: $"com.epicgames.launcher://apps/{Text("CatalogNamespace")}%3A{Text("CatalogItemId")}%3A{Text("AppName")}?action=launch&silent=true",
                LaunchKind: "Uri");
        }
    }

    /// <summary>
    /// Riot Client keeps one &lt;product&gt;.&lt;patchline&gt;.product_settings.yaml per install
    /// under %ProgramData%\Riot Games\Metadata and its own path in RiotClientInstalls.json; games
    /// are started through the client with --launch-product and --launch-patchline.
    /// </summary>
    private static IEnumerable<GameRecord> ScanRiot()
    {
        if (Environment.GetEnvironmentVariable("ProgramData") is not { Length: > 0 } data)
            yield break;
        string riot = Path.Combine(data, "Riot Games");
        string metadata = Path.Combine(riot, "Metadata");
        if (!Directory.Exists(metadata))
            yield break;

        string? client = null;
        string installs = Path.Combine(riot, "RiotClientInstalls.json");
        if (File.Exists(installs))
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(installs));
            client = new[] { "rc_default", "rc_live" }
                .Select(name => document.RootElement.TryGetProperty(name, out JsonElement value) ? value.GetString() : null)
                .FirstOrDefault(File.Exists);
        }

        foreach (string file in Directory.EnumerateFiles(metadata, "*.product_settings.yaml", SearchOption.AllDirectories))
        {
            string[] parts = Path.GetFileName(file).Split('.');
            Match match = Regex.Match(File.ReadAllText(file), "^product_install_full_path:\\s*\"?(?<path>[^\"\\r\\n]+)\"?", RegexOptions.Multiline);
            if (parts.Length < 3 || parts[0] == "riot_client" || !match.Success)
                continue;
            string install = Normalize(match.Groups["path"].Value.Trim());
            if (!Directory.Exists(install))
                continue;
            // VALORANT installs into ...\VALORANT\live, so a folder named after the patchline
            // takes its parent's name.
            string name = Path.GetFileName(install);
            if (name.Equals(parts[1], StringComparison.OrdinalIgnoreCase))
                name = Path.GetFileName(Path.GetDirectoryName(install)) ?? name;
            yield return new GameRecord(name, "Riot", install, false, LaunchTarget: client,
                LaunchArguments: client is null ? null : $"--launch-product={parts[0]} --launch-patchline={parts[1]}");
        }
    }

    /// <summary>
    /// Uninstall entries (machine 64- and 32-bit, current user) that are games: "Steam App N" and
    /// "Uplay Install N" keys, and products of the game publishers above, except the launchers
    /// themselves, system components and entries whose folder is gone. Riot games come from
    /// ScanRiot.
    /// </summary>
    private static IEnumerable<GameRecord> ScanUninstallRegistry()
    {
        var sources = new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default)
        };
        var games = new List<GameRecord>();
        foreach (var (hive, view) in sources)
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (string id in uninstall?.GetSubKeyNames() ?? [])
            {
                using RegistryKey? entry = uninstall!.OpenSubKey(id);
                string name = entry?.GetValue("DisplayName")?.ToString() ?? string.Empty;
                string install = entry?.GetValue("InstallLocation")?.ToString()?.Trim('"', ' ') ?? string.Empty;
                string publisher = entry?.GetValue("Publisher")?.ToString() ?? string.Empty;
                if (name.Length == 0 || entry?.GetValue("SystemComponent") is 1 || !Directory.Exists(install) || LauncherNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;
                string icon = (entry?.GetValue("DisplayIcon")?.ToString() ?? string.Empty).Split(',')[0].Trim('"');
                string? exe = icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon) && !IsHelper(icon) ? icon : null;

                if (id.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase))
                    games.Add(new GameRecord(name, "Steam", install, false, exe, "Registry", $"steam://rungameid/{id[10..]}", LaunchKind: "Uri"));
                else if (id.StartsWith("Uplay Install ", StringComparison.OrdinalIgnoreCase))
                    games.Add(new GameRecord(name, "Ubisoft", install, false, exe, "Registry", $"uplay://launch/{id[14..]}/0", LaunchKind: "Uri"));
                else if (GamePublishers.TryGetValue(publisher.TrimEnd('.'), out string? launcher))
                    games.Add(new GameRecord(name, launcher, install, false, exe, "Registry"));
            }
        }
        return games;
    }

    /// <summary>
    /// Internet shortcuts (.url) that launchers create on the desktop or in the Start menu; those
    /// whose URL starts a Steam, Epic Games or Ubisoft game are games.
    /// </summary>
    private static IEnumerable<GameRecord> ScanShortcuts()
    {
        Environment.SpecialFolder[] places = [Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms];
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
        foreach (string folder in places.Select(Environment.GetFolderPath).Where(Directory.Exists).Distinct())
        {
            foreach (string file in Directory.EnumerateFiles(folder, "*.url", options))
            {
                string? url = File.ReadLines(file).FirstOrDefault(line => line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))?[4..].Trim();
                string? launcher = url switch
                {
                    not null when url.StartsWith("steam://rungameid/", StringComparison.OrdinalIgnoreCase) => "Steam",
                    not null when url.StartsWith("com.epicgames.launcher://apps/", StringComparison.OrdinalIgnoreCase) => "Epic Games",
                    not null when url.StartsWith("uplay://launch/", StringComparison.OrdinalIgnoreCase) => "Ubisoft",
                    _ => null
                };
                if (launcher is not null)
                    yield return new GameRecord(Path.GetFileNameWithoutExtension(file), launcher, string.Empty, false, null, "Shortcut", url, LaunchKind: "Uri");
            }
        }
    }

    private static IEnumerable<string> RegistryValues(RegistryHive hive, string path, string name)
    {
        var values = new List<string>();
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? key = root.OpenSubKey(path);
                if (key?.GetValue(name) is string value && value.Length > 0)
                    values.Add(value);
            }
            catch (Exception exception) when (exception is PlatformNotSupportedException or UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                // No registry here, or the key cannot be read: the other roots still count.
            }
        }
        return values;
    }

    /// <summary>
    /// Reads Valve's KeyValues text: quoted keys followed by a quoted value or a braced block,
    /// with backslash escapes and // comments. Keys compare without case.
    /// </summary>
    private static Dictionary<string, object> ParseVdf(string text)
    {
        int position = 0;
        var root = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<Dictionary<string, object>>();
        stack.Push(root);
        string? key = null;
        while (position < text.Length)
        {
            char c = text[position];
            if (char.IsWhiteSpace(c)) { position++; continue; }
            if (c == '/' && position + 1 < text.Length && text[position + 1] == '/')
            {
                position = text.IndexOf('\n', position) is int end and >= 0 ? end : text.Length;
                continue;
            }
            if (c == '{')
            {
                var block = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                stack.Peek()[key ?? string.Empty] = block;
                stack.Push(block);
                key = null;
                position++;
                continue;
            }
            if (c == '}')
            {
                if (stack.Count > 1) stack.Pop();
                position++;
                continue;
            }

            var token = new StringBuilder();
            if (c == '"')
            {
                position++;
                while (position < text.Length && text[position] != '"')
                {
                    if (text[position] == '\\' && position + 1 < text.Length)
                    {
                        position++;
                        token.Append(text[position] switch { 'n' => '\n', 't' => '\t', char other => other });
                    }
                    else
                        token.Append(text[position]);
                    position++;
                }
                position++;
            }
            else
            {
                while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not '{' and not '}' and not '"')
                    token.Append(text[position++]);
            }

            if (key is null)
                key = token.ToString();
            else
            {
                stack.Peek()[key] = token.ToString();
                key = null;
            }
        }
        return root;
    }

    // ---------- running processes ----------

    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Names of every running process and, where Windows lets them be read with limited query
    /// rights, the full paths of their images (games with anti-cheat included).
    /// </summary>
    private static (HashSet<string> Names, List<string> Paths) RunningProcesses()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string>();
        Process[] processes = Process.GetProcesses();
        try
        {
            foreach (Process process in processes)
            {
                try { names.Add(process.ProcessName); }
                catch (InvalidOperationException) { }
            }
            foreach (Process process in processes)
            {
                if (ImagePath(process.Id) is { } path)
                    paths.Add(path);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Image paths need kernel32; names alone still match known executables.
        }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
        return (names, paths);
    }

    /// <summary>
    /// The full path of a process's image, read with limited query rights; null when Windows
    /// refuses it.
    /// </summary>
    private static string? ImagePath(int processId)
    {
        IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
            return null;
        try
        {
            var path = new StringBuilder(1024);
            int size = path.Capacity;
            return QueryFullProcessImageName(handle, 0, path, ref size) ? path.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// The IDs of the running processes by which IsRunning counts the game as running, each judged
    /// by its own name and image path.
    /// </summary>
    public static IReadOnlyList<int> RunningProcessIds(GameRecord game)
    {
        var ids = new List<int>();
        Process[] processes = Process.GetProcesses();
        foreach (Process process in processes)
        {
            try
            {
                string? path = null;
                try { path = ImagePath(process.Id); }
                catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { }
                if (IsRunning(game, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { process.ProcessName }, path is null ? [] : [path]))
                    ids.Add(process.Id);
            }
            catch (InvalidOperationException) { }
            finally
            {
                process.Dispose();
            }
        }
        return ids;
    }

    /// <summary>
    /// Running when a process runs the game's executable or any image inside its install folder
    /// (a drive root never counts as one).
    /// </summary>
    private static bool IsRunning(GameRecord game, HashSet<string> names, List<string> paths)
    {
        if (game.ExecutablePath is { Length: > 0 } exe &&
            (names.Contains(Path.GetFileNameWithoutExtension(exe)) || paths.Contains(exe, StringComparer.OrdinalIgnoreCase)))
            return true;
        string folder = Normalize(game.InstallPath);
        if (folder.Length == 0 || Path.GetPathRoot(folder)?.TrimEnd('\\', '/') == folder)
            return false;
        return paths.Any(path => path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    // ---------- identity and merging ----------

    /// <summary>
    /// The key hidden games and overrides are stored under: the install folder, else the launch
    /// target, else the name.
    /// </summary>
    private static string Key(GameRecord game)
        => Identities(game).FirstOrDefault() ?? game.Name;

    private static IEnumerable<string> Identities(GameRecord game)
    {
        if (Normalize(game.InstallPath) is { Length: > 0 } folder) yield return folder;
        if (!string.IsNullOrWhiteSpace(game.LaunchTarget)) yield return $"{game.LaunchTarget} {game.LaunchArguments}".Trim();
        if (game.ExecutablePath is { Length: > 0 } exe) yield return Normalize(exe);
    }

    /// <summary>
    /// The same game found twice: same install folder, launch target or executable, or the same
    /// name where one of them (a shortcut) has no install folder.
    /// </summary>
    private static bool SameGame(GameRecord a, GameRecord b)
        => Identities(a).Intersect(Identities(b), StringComparer.OrdinalIgnoreCase).Any() ||
           ((a.InstallPath.Length == 0 || b.InstallPath.Length == 0) && a.Name.Equals(b.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps the record found first (launcher sources come first) and fills what it lacks from
    /// the later one.
    /// </summary>
    private static GameRecord Merge(GameRecord first, GameRecord later)
    {
        GameRecord merged = first with
        {
            InstallPath = first.InstallPath.Length > 0 ? first.InstallPath : later.InstallPath,
            ExecutablePath = first.ExecutablePath ?? later.ExecutablePath
        };
        return string.IsNullOrWhiteSpace(first.LaunchTarget) && !string.IsNullOrWhiteSpace(later.LaunchTarget)
            ? merged with { LaunchTarget = later.LaunchTarget, LaunchArguments = later.LaunchArguments, LaunchKind = later.LaunchKind }
            : merged;
    }

    private static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        try
        {
            return Path.GetFullPath(path.Replace('/', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    private static bool IsHelper(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        return HelperMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static string Letters(string text)
        => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static string SafeName(string name)
        => string.Concat(name.Split(Path.GetInvalidFileNameChars().Concat([':', '\\', '/', '*', '?', '"', '<', '>', '|']).ToArray())).Trim();

    // ---------- store ----------

    private sealed class LibraryStore
    {
        public List<string> Manual { get; set; } = [];
        public HashSet<string> Hidden { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Overrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or unreadable file is an empty store, so the library still scans.
    /// </summary>
    private LibraryStore Load()
    {
        lock (sync)
        {
            try
            {
                if (!File.Exists(StorePath))
                    return new LibraryStore();
                LibraryStore store = JsonSerializer.Deserialize<LibraryStore>(File.ReadAllText(StorePath)) ?? new LibraryStore();
                // The serializer builds plain collections; keys are paths, compared without case.
                store.Hidden = new HashSet<string>(store.Hidden, StringComparer.OrdinalIgnoreCase);
                store.Overrides = new Dictionary<string, string>(store.Overrides, StringComparer.OrdinalIgnoreCase);
                return store;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return new LibraryStore();
            }
        }
    }

    private void Update(Action<LibraryStore> change)
    {
        lock (sync)
        {
            LibraryStore store = Load();
            change(store);
            Directory.CreateDirectory(appFolder);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
