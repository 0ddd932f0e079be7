/*
 * Keeps one GameRuntimeProfile per game executable in game-runtime-profiles.json in the app's
 * AppData folder and applies it to a game that is being started: it trims this app's working set
 * at once, waits a bounded time for the game's process, then sets its priority and affinity and
 * holds the low-latency timer until the game exits. The timer and the trim go through
 * PerformanceTuningService; disposing the service releases the timer.
 */
using System.Diagnostics;
using System.Text.Json;

namespace LanveZa.BridaLio.Services;

public sealed class GameRuntimeProfileService : IDisposable
{
    /// <summary>
    /// How long ApplyWhenRunningAsync waits for the game's process after launch, and how often it
    /// looks.
    /// </summary>
    private static readonly TimeSpan ProcessWait = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ProcessPoll = TimeSpan.FromSeconds(1);

    private readonly string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio", "game-runtime-profiles.json");
    private readonly PerformanceTuningService tuning = new();
    private readonly CancellationTokenSource disposed = new();
    private readonly object sync = new();
    /// <summary>
    /// Games now running that asked for the timer; the request is released when the last exits.
    /// </summary>
    private int timerHolders;

    /// <summary>
    /// The saved profile, or the page's defaults (Above Normal, all cores, no timer, no trim).
    /// </summary>
    public GameRuntimeProfile Get(string executable)
        => Load().TryGetValue(executable, out GameRuntimeProfile? profile) ? profile : new GameRuntimeProfile("AboveNormal", "All", false, false);

    public void Save(string executable, GameRuntimeProfile profile)
    {
        lock (sync)
        {
            Dictionary<string, GameRuntimeProfile> profiles = Load();
            profiles[executable] = profile;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllText(filePath, JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Trims first, then looks for a process named like the executable until one appears or the
    /// wait ends; returns whether one was found. Settings Windows refuses (a protected or elevated
    /// game) are skipped, the others still apply.
    /// </summary>
    public async Task<bool> ApplyWhenRunningAsync(string executable, GameRuntimeProfile profile)
    {
        if (profile.TrimDalnelioBeforeLaunch)
            PerformanceTuningService.TrimDalnelioWorkingSet();

        string name = Path.GetFileNameWithoutExtension(executable);
        var stopwatch = Stopwatch.StartNew();
        Process? game = null;
        while (game is null && !disposed.IsCancellationRequested)
        {
            // Looked up off the caller's (UI) thread, which would otherwise stall once a poll.
            Process[] found = await Task.Run(() => Process.GetProcessesByName(name));
            game = found.FirstOrDefault();
            foreach (Process other in found.Skip(1))
                other.Dispose();
            if (game is null)
            {
                if (stopwatch.Elapsed >= ProcessWait)
                    return false;
                try { await Task.Delay(ProcessPoll, disposed.Token); }
                catch (OperationCanceledException) { return false; }
            }
        }
        if (game is null)
            return false;

        if (Enum.TryParse(profile.Priority, true, out ProcessPriorityClass priority))
            Try(() => game.PriorityClass = priority);
        // "All" gives the game every logical processor (up to the 64 of one processor group).
        if (profile.Affinity.Equals("All", StringComparison.OrdinalIgnoreCase))
            Try(() => game.ProcessorAffinity = Environment.ProcessorCount >= 64 ? new IntPtr(-1) : new IntPtr((1L << Environment.ProcessorCount) - 1));

        if (profile.LowLatencyTimer && Try(() => HoldTimer(true)))
            _ = ReleaseTimerOnExitAsync(game);
        else
            game.Dispose();
        return true;
    }

    /// <summary>
    /// Releases the timer request and stops any wait still running.
    /// </summary>
    public void Dispose()
    {
        disposed.Cancel();
        lock (sync)
        {
            timerHolders = 0;
            tuning.Dispose();
        }
    }

    private async Task ReleaseTimerOnExitAsync(Process game)
    {
        using (game)
        {
            try { await game.WaitForExitAsync(disposed.Token); }
            catch (OperationCanceledException) { return; }
        }
        Try(() => HoldTimer(false));
    }

    /// <summary>
    /// Counts the games holding the timer: the first asks for it, the last one leaving releases it.
    /// </summary>
    private void HoldTimer(bool hold)
    {
        lock (sync)
        {
            if (disposed.IsCancellationRequested)
                return;
            if (hold)
            {
                // Counted only once Windows has accepted the request.
                if (timerHolders == 0)
                    tuning.SetLowLatencyTimer(true);
                timerHolders++;
            }
            else if (timerHolders > 0 && --timerHolders == 0)
                tuning.SetLowLatencyTimer(false);
        }
    }

    /// <summary>
    /// Runs one change the game's process or Windows may refuse; returns whether it went through.
    /// </summary>
    private static bool Try(Action change)
    {
        try
        {
            change();
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// A missing or unreadable file holds no profiles; paths compare without case, as Windows does.
    /// </summary>
    private Dictionary<string, GameRuntimeProfile> Load()
    {
        lock (sync)
        {
            try
            {
                if (File.Exists(filePath) && JsonSerializer.Deserialize<Dictionary<string, GameRuntimeProfile>>(File.ReadAllText(filePath)) is { } saved)
                    return new Dictionary<string, GameRuntimeProfile>(saved, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
            }
            return new Dictionary<string, GameRuntimeProfile>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
