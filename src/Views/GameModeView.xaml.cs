/*
 * Drives the game-mode page. It applies named power and input profiles, keeps a library of
 * installed games, and edits per-executable GPU, compatibility and runtime-process options for the
 * selected game. Every registry or power-plan change goes through RollbackService so it can be
 * reverted, and the settings service records which profile key is active. While automatic
 * detection is on, a timer polls the library and switches profiles when any game reports running,
 * then restores the earlier profile once none does. The per-game editor unlocks only after a
 * game's executable path is known, because every per-game value is keyed by that full path.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanveZa.BridaLio.Services;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Views;

public partial class GameModeView : UserControl, IDisposable
{
    /// <summary>
    /// Receives every setting change so it can be reverted; its AllRestored event turns automatic
    /// profile switching off.
    /// </summary>
    private readonly RollbackService rollback;
    private readonly AppSettingsService settings;
    /// <summary>
    /// Status-line sink supplied by the host; called after each user action, including failures
    /// caught in the handlers below.
    /// </summary>
    private readonly Action<string> status;
    /// <summary>
    /// Shared library instance taken from GameLibraryManager.Current; gameLibrary reads its Service
    /// on every access instead of caching it.
    /// </summary>
    private readonly GameLibraryManager libraryManager = GameLibraryManager.Current;
    private GameLibraryService gameLibrary => libraryManager.Service;
    private readonly SystemHealthService health = new();
    private readonly GameRuntimeProfileService runtimeProfiles = new();
    /// <summary>
    /// Polls for running games every 12 seconds while automatic detection is on; a DispatcherTimer
    /// ticks on the UI thread, so its handler may touch controls directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer autoTimer = new() { Interval = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Last library snapshot; it starts empty so Count checks work before the first scan finishes.
    /// </summary>
    private IReadOnlyList<GameRecord> installedGames = Array.Empty<GameRecord>();
    /// <summary>
    /// Keeps the Loaded handler from rescanning the library each time Loaded is raised again.
    /// </summary>
    private bool libraryLoaded;
    /// <summary>
    /// Set while code changes AutoDetectToggle so AutoDetect_Changed ignores the Checked or
    /// Unchecked event this raises.
    /// </summary>
    private bool loadingToggle;
    /// <summary>
    /// True while a profile applied by detection is in effect and must be undone once no game is
    /// running.
    /// </summary>
    private bool autoApplied;
    /// <summary>
    /// Profile key to restore after an automatic switch; defaults to balanced until a snapshot is
    /// taken.
    /// </summary>
    private string profileBeforeAuto = "balanced";
    private GameRecord? selectedGame;
    /// <summary>
    /// Resolved or hand-picked executable path of the selected game; null or blank keeps the editor
    /// locked and LoadGameSettings inert.
    /// </summary>
    private string? selectedExecutable;
    /// <summary>
    /// Guids of the app's three power plans; an Empty Guid for any of them makes ApplyProfile fall
    /// back to a built-in scheme.
    /// </summary>
    private DalnelioPowerPlanSet dalnelioPlans = DalnelioPowerPlanSet.Empty;
    /// <summary>
    /// Extra action buttons built in code next to OpenFolderButton; they stay null when that
    /// button's parent is not a StackPanel, so every use checks for null.
    /// </summary>
    private Button? refreshPathButton;
    private Button? removeGameButton;
    private Button? openConfigButton;
    private Button? backupConfigButton;

    public GameModeView(RollbackService rollback, AppSettingsService settings, Action<string> status)
    {
        InitializeComponent();
        this.rollback = rollback;
        this.settings = settings;
        this.status = status;
        libraryManager.LibraryChanged += LibraryManager_Changed;
        // AllRestored may be raised off the UI thread, hence Dispatcher.Invoke; after a full
        // restore automatic switching is turned off so the timer cannot reapply a profile.
        rollback.AllRestored += (_, _) => Dispatcher.Invoke(DisableAutomaticReapply);

        // The four buttons are added only when OpenFolderButton sits in a StackPanel; all start
        // disabled and SetEditorEnabled enables them once a game is selected.
        if (OpenFolderButton.Parent is StackPanel actions)
        {
            refreshPathButton = new Button
            {
                Content = "Update path",
                Style = (Style)FindResource("SecondaryButton"),
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = false
            };
            refreshPathButton.Click += RefreshPath_Click;
            actions.Children.Add(refreshPathButton);

            removeGameButton = new Button
            {
                Content = "Remove from library",
                Style = (Style)FindResource("SecondaryButton"),
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = false
            };
            removeGameButton.Click += RemoveGame_Click;
            actions.Children.Add(removeGameButton);

            openConfigButton = new Button
            {
                Content = LocalizationService.IsSpanish ? "Abrir configuración" : "Open config",
                Style = (Style)FindResource("SecondaryButton"),
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = false
            };
            openConfigButton.Click += OpenConfig_Click;
            actions.Children.Add(openConfigButton);

            backupConfigButton = new Button
            {
                Content = LocalizationService.IsSpanish ? "Respaldar configuración" : "Back up config",
                Style = (Style)FindResource("SecondaryButton"),
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = false
            };
            backupConfigButton.Click += BackupConfig_Click;
            actions.Children.Add(backupConfigButton);
        }

        autoTimer.Tick += AutoTimer_Tick;
        // Plan preparation runs on a worker thread; the status text lists all three plans only
        // when none of the Guids is Empty, otherwise it shows a warning.
        Loaded += async (_, _) =>
        {
            dalnelioPlans = await Task.Run(() => PowerPlanService.EnsureDalnelioPlans(settings));
            PowerPlanStatusText.Text = dalnelioPlans.Gaming != Guid.Empty && dalnelioPlans.Balanced != Guid.Empty && dalnelioPlans.Office != Guid.Empty
                ? "DALNELIO Power Gaming  •  DALNELIO Power Balanced  •  DALNELIO Power Office"
                : LocalizationService.IsSpanish ? "No se pudieron preparar todos los planes DALNELIO Power" : "Not all DALNELIO Power plans could be prepared";
            RefreshProfiles();
            // Wrapping the assignment in loadingToggle stops the saved state from rerunning
            // AutoDetect_Changed, which would overwrite profileBeforeAuto and run a check before
            // the library loads.
            loadingToggle = true;
            AutoDetectToggle.IsChecked = settings.Current.AutoDetectGameProfiles;
            loadingToggle = false;
            if (settings.Current.AutoDetectGameProfiles)
                autoTimer.Start();

            // Only the first Loaded triggers a scan; later loads keep the current list.
            if (!libraryLoaded)
            {
                libraryLoaded = true;
                await RefreshLibraryAsync();
            }
        };
    }

    /// <summary>
    /// Rebuilds all five cards so the active marker and language follow the current settings; each
    /// card's Key becomes the button Tag that Profile_Click reads.
    /// </summary>
    private void RefreshProfiles()
    {
        bool spanish = LocalizationService.IsSpanish;
        ProfileList.ItemsSource = new[]
        {
            new ProfileCard("gaming", "Gaming", spanish ? "Game Mode, alto rendimiento y captura reducida." : "Game Mode, high performance and reduced capture.", spanish ? "COMPETITIVO" : "COMPETITIVE", "\uE7FC", new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)), spanish ? "Activar" : "Activate", settings.Current.ActiveProfile == "gaming"),
            new ProfileCard("advanced", spanish ? "Avanzado" : "Advanced", spanish ? "Gaming, entrada 1:1 y captura desactivada." : "Gaming, 1:1 input and capture disabled.", spanish ? "AVANZADO" : "ADVANCED", "\uE945", new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)), spanish ? "Revisar y activar" : "Review & activate", settings.Current.ActiveProfile == "advanced"),
            new ProfileCard("balanced", spanish ? "Equilibrado" : "Balanced", spanish ? "Plan equilibrado para uso diario y juegos." : "Balanced power for daily use and games.", spanish ? "RECOMENDADO" : "RECOMMENDED", "\uE9D9", new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A)), spanish ? "Activar" : "Activate", settings.Current.ActiveProfile == "balanced"),
            new ProfileCard("office", spanish ? "Oficina" : "Office", spanish ? "Menos cambios, multitarea y consumo equilibrado." : "Fewer changes, multitasking and balanced power.", spanish ? "ESTABLE" : "STABLE", "\uE8A5", new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)), spanish ? "Activar" : "Activate", settings.Current.ActiveProfile == "office"),
            new ProfileCard("experimental", "Experimental", spanish ? "Conjunto ampliado, siempre con reversión." : "Expanded supported set, always reversible.", spanish ? "CONFIRMACIÓN" : "CONFIRM", "\uEA39", new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)), spanish ? "Revisar y activar" : "Review & activate", settings.Current.ActiveProfile == "experimental")
        };
    }

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        // The profile key arrives as the button Tag bound from ProfileCard.Key; any other sender
        // or Tag type is ignored.
        if (sender is not Button { Tag: string key })
            return;
        // Only experimental asks for confirmation; any answer other than Yes cancels without
        // changing anything.
        if (key == "experimental" && MessageBox.Show(LocalizationService.IsSpanish ? "Este perfil aplica cambios ampliados pero reversibles. ¿Continuar?" : "This profile applies expanded but reversible changes. Continue?", "DALNELIO Optimizer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        ApplyProfile(key, false);
    }

    /// <summary>
    /// Each key writes its registry values under group labels and then selects a power plan,
    /// falling back to a built-in scheme when the matching plan Guid is Empty. An unknown key
    /// writes nothing but is still stored as the active profile. Afterwards the key is saved, the
    /// cards are redrawn and the status notes whether detection made the switch.
    /// </summary>
    private void ApplyProfile(string key, bool automatic)
    {
        switch (key)
        {
            case "gaming":
                SetGameMode("Gaming", 1, disableCapture: true);
                rollback.SetPowerPlan("DALNELIO Power Gaming", dalnelioPlans.Gaming == Guid.Empty ? PowerPlanService.HighPerformance : dalnelioPlans.Gaming);
                break;
            case "advanced":
                SetGameMode("Advanced", 1, disableCapture: true);
                // Advanced is the gaming set plus the mouse 1:1 values.
                SetMouseOneToOne("Advanced • Mouse 1:1");
                rollback.SetPowerPlan("DALNELIO Power Gaming", dalnelioPlans.Gaming == Guid.Empty ? PowerPlanService.HighPerformance : dalnelioPlans.Gaming);
                break;
            case "balanced":
                SetGameMode("Balanced", 1, disableCapture: false);
                rollback.SetPowerPlan("DALNELIO Power Balanced", dalnelioPlans.Balanced == Guid.Empty ? PowerPlanService.Balanced : dalnelioPlans.Balanced);
                break;
            case "office":
                // Office writes 0 for AutoGameModeEnabled and leaves the capture values as they
                // are.
                SetGameMode("Office", 0, disableCapture: false);
                rollback.SetPowerPlan("DALNELIO Power Office", dalnelioPlans.Office == Guid.Empty ? PowerPlanService.Balanced : dalnelioPlans.Office);
                break;
            case "experimental":
                // Experimental adds keyboard and startup-delay values on top of the advanced set,
                // each recorded by rollback under its own label.
                SetGameMode("Experimental", 1, disableCapture: true);
                SetMouseOneToOne("Experimental • Mouse 1:1");
                rollback.SetCurrentUser("Experimental • Keyboard", @"Control Panel\Keyboard", "KeyboardDelay", "0", RegistryValueKind.String);
                rollback.SetCurrentUser("Experimental • Keyboard", @"Control Panel\Keyboard", "KeyboardSpeed", "31", RegistryValueKind.String);
                rollback.SetCurrentUser("Experimental • Startup delay", @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", 0, RegistryValueKind.DWord);
                rollback.SetPowerPlan("DALNELIO Power Gaming", dalnelioPlans.Gaming == Guid.Empty ? PowerPlanService.HighPerformance : dalnelioPlans.Gaming);
                break;
        }
        // Saved after the writes, so a later profileBeforeAuto snapshot reads this key.
        settings.SetActiveProfile(key);
        RefreshProfiles();
        status(LocalizationService.IsSpanish
            ? $"Perfil {ProfileName(key, true)} aplicado{(automatic ? " automáticamente" : string.Empty)} • reversión guardada"
            : $"{ProfileName(key, false)} profile applied{(automatic ? " automatically" : string.Empty)} • rollback saved");
    }

    /// <summary>
    /// Writes AutoGameModeEnabled under the label "&lt;group&gt; • Game Mode"; when disableCapture
    /// is true it also writes 0 to both capture values under one Capture label. For example, group
    /// Gaming yields the labels "Gaming • Game Mode" and "Gaming • Capture".
    /// </summary>
    private void SetGameMode(string group, int enabled, bool disableCapture)
    {
        rollback.SetCurrentUser($"{group} • Game Mode", @"Software\Microsoft\GameBar", "AutoGameModeEnabled", enabled, RegistryValueKind.DWord);
        if (!disableCapture)
            return;
        rollback.SetCurrentUser($"{group} • Capture", @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, RegistryValueKind.DWord);
        rollback.SetCurrentUser($"{group} • Capture", @"System\GameConfigStore", "GameDVR_Enabled", 0, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Writes the string "0" to all three mouse values under a single rollback label.
    /// </summary>
    private void SetMouseOneToOne(string group)
    {
        foreach (string name in new[] { "MouseSpeed", "MouseThreshold1", "MouseThreshold2" })
            rollback.SetCurrentUser(group, @"Control Panel\Mouse", name, "0", RegistryValueKind.String);
    }

    /// <summary>
    /// Persists the new toggle state first. Turning detection on snapshots the current profile,
    /// scans the library if nothing is loaded yet, starts the timer and checks at once instead of
    /// waiting for the first tick. Turning it off stops polling and reapplies the snapshot only if
    /// detection had switched profiles.
    /// </summary>
    private async void AutoDetect_Changed(object sender, RoutedEventArgs e)
    {
        if (loadingToggle)
            return;
        settings.Current.AutoDetectGameProfiles = AutoDetectToggle.IsChecked == true;
        settings.Save();
        if (settings.Current.AutoDetectGameProfiles)
        {
            profileBeforeAuto = settings.Current.ActiveProfile;
            if (installedGames.Count == 0)
                await RefreshLibraryAsync();
            autoTimer.Start();
            await CheckAutoProfileAsync();
        }
        else
        {
            autoTimer.Stop();
            if (autoApplied)
                ApplyProfile(profileBeforeAuto, true);
            // Reset even when nothing was applied, so the next enable starts from a clean state.
            autoApplied = false;
        }
        status(LocalizationService.IsSpanish
            ? "Detección automática " + (settings.Current.AutoDetectGameProfiles ? "activada" : "desactivada")
            : "Automatic detection " + (settings.Current.AutoDetectGameProfiles ? "enabled" : "disabled"));
    }

    /// <summary>
    /// async void so the timer handler can await; each tick runs one detection check.
    /// </summary>
    private async void AutoTimer_Tick(object? sender, EventArgs e) =>
        await CheckAutoProfileAsync();

    /// <summary>
    /// Runs after rollback reports a full restore. It stops polling, unchecks the toggle without
    /// triggering its handler, persists the off state and only records balanced as active; no
    /// profile values are written here.
    /// </summary>
    private void DisableAutomaticReapply()
    {
        autoTimer.Stop();
        autoApplied = false;
        loadingToggle = true;
        AutoDetectToggle.IsChecked = false;
        loadingToggle = false;
        if (settings.Current.AutoDetectGameProfiles)
        {
            settings.Current.AutoDetectGameProfiles = false;
            settings.Save();
        }
        if (!settings.Current.ActiveProfile.Equals("balanced", StringComparison.OrdinalIgnoreCase))
        {
            settings.SetActiveProfile("balanced");
            RefreshProfiles();
        }
    }

    /// <summary>
    /// Refreshes the library and compares whether any game reports IsRunning with autoApplied. On
    /// the first running detection it stores the current profile and applies gaming, or balanced on
    /// a device that has a battery and is not on AC. When no game runs anymore it reapplies the
    /// stored profile. Ticks that find the same state change nothing, so each switch happens once.
    /// </summary>
    private async Task CheckAutoProfileAsync()
    {
        installedGames = await libraryManager.RefreshAsync();
        bool running = installedGames.Any(game => game.IsRunning);
        if (running && !autoApplied)
        {
            // Snapshot taken before ApplyProfile replaces ActiveProfile.
            profileBeforeAuto = settings.Current.ActiveProfile;
            autoApplied = true;
            PortableStatus portable = health.ReadPortableStatus();
            // Example: a laptop on battery with a game running gets balanced plus the extra status
            // message; the same laptop on AC gets gaming.
            ApplyProfile(portable.HasBattery && !portable.OnAcPower ? "balanced" : "gaming", true);
            if (portable.HasBattery && !portable.OnAcPower)
                status(LocalizationService.IsSpanish
                    ? "Juego detectado con batería: se mantiene Equilibrado para evitar consumo y temperatura excesivos"
                    : "Game detected on battery: Balanced is kept to avoid excessive power and temperature");
        }
        else if (!running && autoApplied)
        {
            // Cleared before ApplyProfile so the restore counts as done even if applying fails.
            autoApplied = false;
            ApplyProfile(profileBeforeAuto, true);
        }
    }

    private async void Detect_Click(object sender, RoutedEventArgs e)
    {
        // The count is read from GameList.Items after the refresh has rebuilt the tiles.
        await RefreshLibraryAsync();
        status(LocalizationService.IsSpanish
            ? $"Detección terminada • {GameList.Items.Count} juegos encontrados"
            : $"Detection complete • {GameList.Items.Count} games found");
    }

    /// <summary>
    /// Adds a hand-picked executable to the library. The tiles are not redrawn here; they change
    /// only when the manager raises LibraryChanged or on the next scan.
    /// </summary>
    private async void AddManual_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Filter = "Game executable (*.exe)|*.exe",
            Title = LocalizationService.IsSpanish ? "Selecciona el ejecutable del juego" : "Select the game's executable"
        };
        if (dialog.ShowDialog() != true)
            return;
        await libraryManager.AddAsync(dialog.FileName);
        status(LocalizationService.IsSpanish ? "Juego añadido a la biblioteca" : "Game added to library");
    }

    /// <summary>
    /// Shows a scanning message, awaits a full library refresh, wraps each record in a GameTile for
    /// the button template, and shows the empty-library note when the count is zero.
    /// </summary>
    private async Task RefreshLibraryAsync()
    {
        LibraryTitle.Text = LocalizationService.IsSpanish
            ? "Analizando Steam, Epic, registros y accesos directos…"
            : "Scanning Steam, Epic, registry and shortcuts…";
        installedGames = await libraryManager.RefreshAsync();
        GameList.ItemsSource = installedGames.Select(game => new GameTile(game)).ToArray();
        LibraryTitle.Text = LocalizationService.IsSpanish
            ? $"{installedGames.Count} juegos encontrados"
            : $"{installedGames.Count} games found";
        EmptyLibraryText.Visibility = installedGames.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Selecting a game first clears selectedExecutable and locks the editor, then resolves the
    /// executable on a worker thread; the editor unlocks only if a non-blank path comes back.
    /// Update path is enabled in the meantime so the file can be picked by hand when resolution
    /// fails.
    /// </summary>
    private async void Game_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GameRecord game })
            return;
        selectedGame = game;
        selectedExecutable = null;
        SelectedGameText.Text = game.Name;
        GameCapabilityText.Text = LocalizationService.IsSpanish
            ? "Verificando el ejecutable real…"
            : "Resolving the real executable…";
        SetEditorEnabled(false);
        if (refreshPathButton is not null)
            refreshPathButton.IsEnabled = true;
        var executable = await Task.Run(() => gameLibrary.ResolveExecutable(game));
        // A game clicked meanwhile owns the editor, so this older result is dropped.
        if (selectedGame != game)
            return;
        selectedExecutable = executable;
        bool editable = !string.IsNullOrWhiteSpace(selectedExecutable);
        SetEditorEnabled(editable);
        GameCapabilityText.Text = editable
            ? LocalizationService.IsSpanish ? "Ejecutable verificado: " + selectedExecutable : "Verified executable: " + selectedExecutable
            : LocalizationService.IsSpanish ? "No se encontró un ejecutable seguro." : "No safe executable was found.";
        SpecificOptionsText.Text = SpecificCapabilities(game.Name);
        // Loads the stored values for the resolved path; it returns at once when no path was
        // found.
        LoadGameSettings();
    }

    /// <summary>
    /// One flag drives all editor controls. Update path and Remove need only a selected game, while
    /// Open config and Back up config also need at least one configuration folder, looked up again
    /// on every call.
    /// </summary>
    private void SetEditorEnabled(bool enabled)
    {
        GpuPreferenceCombo.IsEnabled = FsoToggle.IsEnabled = DpiToggle.IsEnabled = RuntimePriorityCombo.IsEnabled = RuntimeAffinityCombo.IsEnabled = RuntimeTimerToggle.IsEnabled = RuntimeTrimToggle.IsEnabled = LaunchGameButton.IsEnabled = OpenFolderButton.IsEnabled = ApplyGameButton.IsEnabled = enabled;
        if (refreshPathButton is not null)
            refreshPathButton.IsEnabled = selectedGame is not null;
        if (removeGameButton is not null)
            removeGameButton.IsEnabled = selectedGame is not null;
        if (openConfigButton is not null)
            openConfigButton.IsEnabled = selectedGame is not null && gameLibrary.FindConfigurationFolders(selectedGame).Count > 0;
        if (backupConfigButton is not null)
            backupConfigButton.IsEnabled = openConfigButton?.IsEnabled == true;
    }

    private async void RemoveGame_Click(object sender, RoutedEventArgs e)
    {
        if (selectedGame is null)
            return;
        // The name is captured before the selection is cleared so the status message can still use
        // it.
        string removedName = selectedGame.Name;
        await libraryManager.RemoveAsync(selectedGame);
        selectedGame = null;
        selectedExecutable = null;
        // Resets both texts to the view's initial wording and locks the editor until another game
        // is chosen.
        SelectedGameText.Text = LocalizationService.IsSpanish ? "Selecciona un juego instalado" : "Select an installed game";
        GameCapabilityText.Text = LocalizationService.IsSpanish ? "Las opciones se habilitan al verificar un ejecutable real." : "Options are enabled after verifying a real executable.";
        SetEditorEnabled(false);
        status(LocalizationService.IsSpanish ? removedName + " se quitó de la biblioteca" : removedName + " was removed from the library");
    }

    /// <summary>
    /// The shared manager may raise this off the UI thread, so the redraw is marshalled through
    /// Dispatcher.Invoke; it reuses the manager's Games list instead of rescanning.
    /// </summary>
    private void LibraryManager_Changed(object? sender, EventArgs e) =>
        Dispatcher.Invoke(() =>
        {
            installedGames = libraryManager.Games;
            GameList.ItemsSource = installedGames.Select(game => new GameTile(game)).ToArray();
            LibraryTitle.Text = LocalizationService.IsSpanish
                ? $"{installedGames.Count} juegos encontrados"
                : $"{installedGames.Count} games found";
            EmptyLibraryText.Visibility = installedGames.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        });

    /// <summary>
    /// Launch returns a description of how the game was started, shown in the status. With a known
    /// executable it then waits for the game process and applies the runtime profile read from the
    /// current editor values, which need not have been saved first. Any exception, including one
    /// from Launch, is reported in the status line.
    /// </summary>
    private async void LaunchGame_Click(object sender, RoutedEventArgs e)
    {
        if (selectedGame is null)
            return;
        try
        {
            string method = gameLibrary.Launch(selectedGame);
            status(LocalizationService.IsSpanish
                ? selectedGame.Name + " iniciado mediante " + method
                : selectedGame.Name + " launched through " + method);
            if (!string.IsNullOrWhiteSpace(selectedExecutable))
            {
                bool applied = await runtimeProfiles.ApplyWhenRunningAsync(selectedExecutable, ReadRuntimeProfile());
                status(applied
                    ? LocalizationService.IsSpanish ? $"Perfil de proceso aplicado a {selectedGame.Name}" : $"Process profile applied to {selectedGame.Name}"
                    : LocalizationService.IsSpanish ? "El proceso del juego todavía no pudo identificarse" : "The game process could not be identified yet");
            }
        }
        catch (Exception ex)
        {
            status(ex.Message);
        }
    }

    /// <summary>
    /// Opens the install folder in Explorer, quoting the path so spaces survive; any failure is
    /// silently ignored.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (selectedGame is null)
            return;
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{selectedGame.InstallPath}\"") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Opens only the first configuration folder found; with none, the status explains why nothing
    /// opened.
    /// </summary>
    private void OpenConfig_Click(object sender, RoutedEventArgs e)
    {
        if (selectedGame is null)
            return;
        string? folder = gameLibrary.FindConfigurationFolders(selectedGame).FirstOrDefault();
        if (folder is null)
        {
            status(LocalizationService.IsSpanish ? "No se encontró una carpeta de configuración conocida" : "No known configuration folder was found");
            return;
        }
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// The backup runs on a worker thread; the returned path is reported, and exceptions go to the
    /// status line.
    /// </summary>
    private async void BackupConfig_Click(object sender, RoutedEventArgs e)
    {
        if (selectedGame is null)
            return;
        try
        {
            string path = await Task.Run(() => gameLibrary.BackupConfiguration(selectedGame));
            status(LocalizationService.IsSpanish ? "Respaldo guardado en " + path : "Backup saved to " + path);
        }
        catch (Exception ex)
        {
            status(ex.Message);
        }
    }

    /// <summary>
    /// Lets the user pick the executable by hand, starting in the install folder when it exists. On
    /// success the chosen path becomes selectedExecutable, the editor unlocks and that path's
    /// stored settings are loaded; if the manager throws, the previous path stays in place.
    /// </summary>
    private async void RefreshPath_Click(object sender, RoutedEventArgs e)
    {
        if (selectedGame is null)
            return;
        OpenFileDialog dialog = new()
        {
            Filter = "Game executable (*.exe)|*.exe",
            Title = LocalizationService.IsSpanish ? "Selecciona el ejecutable real de " + selectedGame.Name : "Select the real " + selectedGame.Name + " executable",
            InitialDirectory = Directory.Exists(selectedGame.InstallPath) ? selectedGame.InstallPath : null
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            await libraryManager.UpdateExecutableAsync(selectedGame, dialog.FileName);
            selectedExecutable = dialog.FileName;
            GameCapabilityText.Text = LocalizationService.IsSpanish
                ? "Ruta manual guardada: " + selectedExecutable
                : "Manual path saved: " + selectedExecutable;
            SetEditorEnabled(true);
            LoadGameSettings();
            status(LocalizationService.IsSpanish
                ? "Ruta del juego actualizada mediante el Explorador"
                : "Game path updated through File Explorer");
        }
        catch (Exception ex)
        {
            status(ex.Message);
        }
    }

    /// <summary>
    /// Reads back the per-executable values written by ApplyGame_Click. A GPU value containing
    /// GpuPreference=2 selects index 2, GpuPreference=1 selects index 1 and anything else index 0,
    /// matching the combo order default, power, high. For example, "GpuPreference=2;" selects High
    /// performance.
    /// </summary>
    private void LoadGameSettings()
    {
        if (string.IsNullOrWhiteSpace(selectedExecutable))
            return;
        using var gpuKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences");
        string value = gpuKey?.GetValue(selectedExecutable)?.ToString() ?? string.Empty;
        GpuPreferenceCombo.SelectedIndex = value.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase) ? 2 : value.Contains("GpuPreference=1", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        using var layers = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
        string compatibility = layers?.GetValue(selectedExecutable)?.ToString() ?? string.Empty;
        // Each toggle is set when its flag appears anywhere in the compatibility string, ignoring
        // case.
        FsoToggle.IsChecked = compatibility.Contains("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase);
        DpiToggle.IsChecked = compatibility.Contains("HIGHDPIAWARE", StringComparison.OrdinalIgnoreCase);

        // Runtime options are stored per path; SelectByTag falls back to the first item when a
        // stored value matches no tag.
        GameRuntimeProfile runtime = runtimeProfiles.Get(selectedExecutable);
        SelectByTag(RuntimePriorityCombo, runtime.Priority);
        SelectByTag(RuntimeAffinityCombo, runtime.Affinity);
        RuntimeTimerToggle.IsChecked = runtime.LowLatencyTimer;
        RuntimeTrimToggle.IsChecked = runtime.TrimDalnelioBeforeLaunch;
    }

    /// <summary>
    /// Picks a note by case-insensitive substring of the game name: two titles have their own
    /// notes, checked in order, and every other name gets the generic note.
    /// </summary>
    private string SpecificCapabilities(string name)
    {
        bool spanish = LocalizationService.IsSpanish;
        if (name.Contains("Fortnite", StringComparison.OrdinalIgnoreCase))
            return spanish
                ? "Fortnite: GPU por aplicación, pantalla completa y DPI. El ping de partida solo puede ser exacto si el juego expone el endpoint real."
                : "Fortnite: per-app GPU, fullscreen and DPI. Match ping is exact only when the game exposes its real endpoint.";
        if (name.Contains("VALORANT", StringComparison.OrdinalIgnoreCase))
            return spanish
                ? "VALORANT: preferencias de Windows por ejecutable; no se editan archivos internos ni Vanguard."
                : "VALORANT: Windows per-executable preferences; internal files and Vanguard are not edited.";
        return spanish
            ? "Perfil genérico: GPU, pantalla completa y DPI con reversión. El ejecutable queda intacto."
            : "Generic profile: GPU, fullscreen and DPI with rollback. The executable stays untouched.";
    }

    /// <summary>
    /// Saves the runtime profile, then writes or deletes the GPU and compatibility values for the
    /// executable through rollback, under labels built from the game name. The count covers only a
    /// GPU write and each checked flag; deletions are not counted. Example: high performance with
    /// both toggles checked writes "GpuPreference=2;" and "~ DISABLEDXMAXIMIZEDWINDOWEDMODE
    /// HIGHDPIAWARE" and reports 3.
    /// </summary>
    private void ApplyGame_Click(object sender, RoutedEventArgs e)
    {
        if (selectedGame is null || string.IsNullOrWhiteSpace(selectedExecutable))
            return;
        string executable = selectedExecutable;
        int changed = 0;
        runtimeProfiles.Save(executable, ReadRuntimeProfile());
        // No selection or no Tag counts as default, which deletes the value instead of writing
        // one.
        string gpu = (GpuPreferenceCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "default";
        if (gpu == "default")
        {
            rollback.DeleteCurrentUser(selectedGame.Name + " • GPU", @"Software\Microsoft\DirectX\UserGpuPreferences", executable);
        }
        else
        {
            // High maps to 2 and any other non-default tag to 1, the same strings LoadGameSettings
            // looks for.
            rollback.SetCurrentUser(selectedGame.Name + " • GPU", @"Software\Microsoft\DirectX\UserGpuPreferences", executable, $"GpuPreference={(gpu == "high" ? "2" : "1")};", RegistryValueKind.String);
            changed++;
        }

        List<string> flags = new();
        if (FsoToggle.IsChecked == true) { flags.Add("DISABLEDXMAXIMIZEDWINDOWEDMODE"); changed++; }
        if (DpiToggle.IsChecked == true) { flags.Add("HIGHDPIAWARE"); changed++; }
        // Flags are joined with spaces after a leading "~ "; with none checked the value is
        // deleted rather than written empty.
        if (flags.Count > 0)
            rollback.SetCurrentUser(selectedGame.Name + " • Compatibility", @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", executable, "~ " + string.Join(' ', flags), RegistryValueKind.String);
        else
            rollback.DeleteCurrentUser(selectedGame.Name + " • Compatibility", @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", executable);

        status(LocalizationService.IsSpanish
            ? $"Perfil de {selectedGame.Name}: {changed} ajustes aplicados • se activan al iniciar el juego"
            : $"{selectedGame.Name} profile: {changed} settings applied • active on next launch");
    }

    /// <summary>
    /// Falls back to AboveNormal and All when nothing is selected, the same items the view selects
    /// by default.
    /// </summary>
    private GameRuntimeProfile ReadRuntimeProfile()
    {
        string priority = (RuntimePriorityCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "AboveNormal";
        string affinity = (RuntimeAffinityCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
        return new GameRuntimeProfile(priority, affinity, RuntimeTimerToggle.IsChecked == true, RuntimeTrimToggle.IsChecked == true);
    }

    /// <summary>
    /// The first item whose Tag matches ignoring case wins; with no match, index 0 is selected
    /// instead of keeping the previous choice.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string value)
    {
        foreach (object? item in combo.Items)
        {
            if (item is ComboBoxItem comboItem && string.Equals(comboItem.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = comboItem;
                return;
            }
        }
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Stops polling and unsubscribes from the shared manager, which outlives this view, so library
    /// changes stop reaching a discarded control.
    /// </summary>
    public void Dispose()
    {
        autoTimer.Stop();
        libraryManager.LibraryChanged -= LibraryManager_Changed;
        runtimeProfiles.Dispose();
    }

    /// <summary>
    /// Any key not listed, including an unknown one, is shown as Experimental.
    /// </summary>
    private static string ProfileName(string key, bool spanish) => key switch
    {
        "gaming" => "Gaming",
        "advanced" => spanish ? "Avanzado" : "Advanced",
        "balanced" => spanish ? "Equilibrado" : "Balanced",
        "office" => spanish ? "Oficina" : "Office",
        _ => "Experimental"
    };

    /// <summary>
    /// Row bound by the ProfileList template; ActiveVisibility shows the active marker only on the
    /// card whose key matched ActiveProfile when the list was built.
    /// </summary>
    private sealed record ProfileCard(string Key, string Name, string Description, string Badge, string Icon, Brush Color, string ButtonText, bool IsActive)
    {
        public Visibility ActiveVisibility => IsActive ? Visibility.Visible : Visibility.Collapsed;
    }
}
