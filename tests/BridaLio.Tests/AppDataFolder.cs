/*
 * Points the application-data folder at a fresh temporary folder for one test. On Linux .NET
 * takes ApplicationData from XDG_CONFIG_HOME, so the program's own paths land inside it.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanveZa.BridaLio.Tests;

public sealed class AppDataFolder : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "bridalio-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The program's own folder under it, as the services build it.
    /// </summary>
    public string Program => Path.Combine(Root, "LanveZa", "BridaLio");

    public AppDataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); }
        catch { }
    }
}
