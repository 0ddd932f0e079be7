/*
 * Presents the shared game library as a searchable tile list and forwards add, launch, relocate
 * and remove actions to GameLibraryManager.Current. The view keeps a local snapshot of the games.
 * That snapshot is replaced when LoadAsync finishes a rescan or when the manager raises
 * LibraryChanged. ApplyFilter rebuilds the visible tiles from that snapshot each time. Actions
 * that change the library never touch the list directly; they rely on those two paths.
 */
using System.Windows;
using System.Windows.Controls;
using LanveZa.BridaLio.Services;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Views;

public partial class GameLauncherView : UserControl, IRefreshable
{
    private readonly Action<string> status;
    /// <summary>
    /// One shared manager instance, so changes made elsewhere reach this view through
    /// LibraryChanged.
    /// </summary>
    private readonly GameLibraryManager manager = GameLibraryManager.Current;
    /// <summary>
    /// Starts empty so the first Loaded event triggers a scan.
    /// </summary>
    private IReadOnlyList<GameRecord> games = [];
    private GameLibraryService library => manager.Service;

    public GameLauncherView(Action<string> status)
    {
        InitializeComponent();
        this.status = status;
        manager.LibraryChanged += Manager_LibraryChanged;
        // Rescans only while the snapshot is empty; returning to a populated view reuses the list,
        // while an empty library rescans on every load.
        Loaded += async (_, _) => { if (games.Count == 0) await LoadAsync(); };
    }

    public async void Refresh() => await LoadAsync();

    private async Task LoadAsync()
    {
        LibrarySummary.Text = LocalizationService.IsSpanish ? "Analizando bibliotecas…" : "Scanning libraries…";
        games = await manager.RefreshAsync();
        ApplyFilter();
    }

    /// <summary>
    /// Dispatcher.Invoke moves the update onto the UI thread, whichever thread raised the event.
    /// </summary>
    private void Manager_LibraryChanged(object? sender, EventArgs e) => Dispatcher.Invoke(() =>
    {
        games = manager.Games;
        ApplyFilter();
    });

    private void ApplyFilter()
    {
        var query = SearchBox.Text.Trim();
        // An empty query keeps every game. Otherwise a game matches if its name or launcher
        // contains the text, ignoring case under the current culture, so "steam" matches a
        // launcher named Steam.
        var visible = games.Where(game => query.Length == 0 || game.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || game.Launcher.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        GamesList.ItemsSource = visible.Select(game => new GameTile(game)).ToArray();
        SearchHint.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Reports filtered against total, for example "3 of 12 games".
        LibrarySummary.Text = LocalizationService.IsSpanish ? $"{visible.Length} de {games.Count} juegos" : $"{visible.Length} of {games.Count} games";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
        status(LocalizationService.IsSpanish ? "Bibliotecas de juegos actualizadas" : "Game libraries refreshed");
    }

    /// <summary>
    /// Skips filtering until the view is loaded; the Loaded handler does the first fill.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) { if (IsLoaded) ApplyFilter(); }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Game executable (*.exe)|*.exe", Title = LocalizationService.IsSpanish ? "Selecciona un juego" : "Select a game" };
        if (dialog.ShowDialog() != true) return;
        // The list is not rebuilt here; the new game appears only through LibraryChanged or a
        // later LoadAsync.
        await manager.AddAsync(dialog.FileName);
        status(LocalizationService.IsSpanish ? "Juego añadido al lanzador" : "Game added to the launcher");
    }

    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: GameRecord game })
        {
            // Launch is called inside the message text, so the status shows what it returns. If it
            // throws, the success message is skipped and the exception text is shown instead.
            try { status(LocalizationService.IsSpanish ? $"{game.Name} iniciado mediante {library.Launch(game)}" : $"{game.Name} launched through {library.Launch(game)}"); }
            catch (Exception exception) { status(exception.Message); }
        }
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GameRecord game }) return;
        // A new menu is built on each click and placed at the button, with handlers that capture
        // this row's game.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        var folder = new MenuItem { Header = LocalizationService.IsSpanish ? "Abrir carpeta" : "Open folder" };
        folder.Click += (_, _) => OpenFolder(game);
        var update = new MenuItem { Header = LocalizationService.IsSpanish ? "Actualizar ejecutable…" : "Update executable…" };
        update.Click += async (_, _) => await UpdatePathAsync(game);
        var remove = new MenuItem { Header = LocalizationService.IsSpanish ? "Quitar de la biblioteca" : "Remove from library" };
        remove.Click += async (_, _) => { await manager.RemoveAsync(game); status(LocalizationService.IsSpanish ? $"{game.Name} se quitó de la biblioteca" : $"{game.Name} was removed from the library"); };
        menu.Items.Add(folder);
        menu.Items.Add(update);
        menu.Items.Add(new Separator());
        menu.Items.Add(remove);
        menu.IsOpen = true;
    }

    private static void OpenFolder(GameRecord game)
    {
        // A missing install folder makes the action do nothing, without a status message.
        if (!Directory.Exists(game.InstallPath)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{game.InstallPath}\"") { UseShellExecute = true });
    }

    private async Task UpdatePathAsync(GameRecord game)
    {
        // A null InitialDirectory leaves the dialog at its default folder when the stored install
        // path no longer exists.
        var dialog = new OpenFileDialog { Filter = "Game executable (*.exe)|*.exe", Title = LocalizationService.IsSpanish ? $"Selecciona el ejecutable de {game.Name}" : $"Select the {game.Name} executable", InitialDirectory = Directory.Exists(game.InstallPath) ? game.InstallPath : null };
        if (dialog.ShowDialog() != true) return;
        await manager.UpdateExecutableAsync(game, dialog.FileName);
        status(LocalizationService.IsSpanish ? "Ruta guardada" : "Path saved");
    }
}
