/*
 * Keeps the one shared game list in step with GameLibraryService. Every change runs its service
 * call on the thread pool and then rescans, which replaces the whole list and raises
 * LibraryChanged.
 */
namespace LanveZa.BridaLio.Services;

public sealed record GameRecord(
    string Name,
    string Launcher,
    string InstallPath,
    bool IsRunning,
    string? ExecutablePath = null,
    string Source = "Launcher",
    string? LaunchTarget = null,
    string? LaunchArguments = null,
    string? LaunchKind = "Executable")
{
    /// <summary>
    /// Localized label, read from LocalizationService each time it is evaluated.
    /// </summary>
    public string State => IsRunning
        ? LocalizationService.IsSpanish ? "EN EJECUCIÓN" : "RUNNING"
        : LocalizationService.IsSpanish ? "INSTALADO" : "INSTALLED";
}

public sealed class GameLibraryManager
{
    private readonly GameLibraryService service = new();
    /// <summary>
    /// Lets only one scan run at a time; the service calls in Add, Update and Remove run outside
    /// it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IReadOnlyList<GameRecord> games = [];

    public static GameLibraryManager Current { get; } = new();
    public event EventHandler? LibraryChanged;
    public IReadOnlyList<GameRecord> Games => games;
    public GameLibraryService Service => service;

    public async Task<IReadOnlyList<GameRecord>> RefreshAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            games = await Task.Run(service.Scan, token);
        }
        finally
        {
            gate.Release();
        }

        // Raised after the gate is released and only when the scan succeeded; a failed scan keeps
        // the old list and rethrows.
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        return games;
    }

    public async Task AddAsync(string executable, CancellationToken token = default)
    {
        await Task.Run(() => service.AddManual(executable), token);
        await RefreshAsync(token);
    }

    public async Task UpdateExecutableAsync(GameRecord game, string executable, CancellationToken token = default)
    {
        await Task.Run(() => service.SetExecutableOverride(game, executable), token);
        await RefreshAsync(token);
    }

    public async Task RemoveAsync(GameRecord game, CancellationToken token = default)
    {
        await Task.Run(() => service.Hide(game), token);
        await RefreshAsync(token);
    }
}
