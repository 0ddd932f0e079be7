/*
 * For one test: a fresh AppData folder, the stand-in for the online services on a free loopback
 * port, the public config written where FirebaseConfigService looks (beside the test binaries)
 * and the program's settings pointed at the stand-in. Dispose undoes all of it.
 */
using FirebaseStandIn;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio.Tests;

public sealed class OnlineServices : IDisposable
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "firebase-app-config.json");
    private readonly AppDataFolder folder = new();

    public StandInServer Server { get; } = new();

    public OnlineServices(bool configured = true)
    {
        if (configured) File.WriteAllText(ConfigPath, """{ "apiKey": "stand-in-key", "projectId": "dalnelio-local", "appId": "1:0:web:stand-in" }""");
        else File.Delete(ConfigPath);
        Environment.SetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST", Server.Host);
        Environment.SetEnvironmentVariable("FIRESTORE_EMULATOR_HOST", Server.Host);
        Environment.SetEnvironmentVariable("DALNELIO_ASSISTANT_ENDPOINT", Server.BaseAddress + "assistant");
        Environment.SetEnvironmentVariable("DALNELIO_UPDATE_MANIFEST", Server.BaseAddress + "updates/manifest.json");
    }

    /// <summary>
    /// A signed-in auth service for a new account with its own email.
    /// </summary>
    public async Task<FirebaseAuthService> NewAccountAsync(string name)
    {
        var auth = new FirebaseAuthService();
        await auth.RegisterAsync($"{name.ToLowerInvariant()}-{Guid.NewGuid():N}@example.com", "secret-1", name);
        return auth;
    }

    public void Dispose()
    {
        foreach (var name in new[] { "FIREBASE_AUTH_EMULATOR_HOST", "FIRESTORE_EMULATOR_HOST", "DALNELIO_ASSISTANT_ENDPOINT", "DALNELIO_UPDATE_MANIFEST" })
            Environment.SetEnvironmentVariable(name, null);
        File.Delete(ConfigPath);
        Server.Dispose();
        folder.Dispose();
    }
}
