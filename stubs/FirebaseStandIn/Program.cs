/*
 * Stand-in for the online services, as a console program: starts StandInServer on a loopback port
 * and prints the settings that point the program at it, until Enter or Ctrl+C.
 *   dotnet run --project stubs/FirebaseStandIn -- [--port N] [--host localhost]
 *       [--update-version 1.0.3 --update-file path/to/installer.exe]
 */
using FirebaseStandIn;

int port = 0;
string host = "127.0.0.1";
string? updateVersion = null, updateFile = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--host": host = args[i + 1]; break;
        case "--update-version": updateVersion = args[i + 1]; break;
        case "--update-file": updateFile = args[i + 1]; break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

using var server = new StandInServer(port, host);
if (updateVersion != null && updateFile != null)
{
    server.PublishUpdate(updateVersion, Path.GetFileName(updateFile), File.ReadAllBytes(updateFile), "Stand-in update.", "Actualización de prueba.");
}

Console.WriteLine("Stand-in for the online services (accounts in memory; licences are always refused).");
Console.WriteLine($"FIREBASE_AUTH_EMULATOR_HOST={server.Host}");
Console.WriteLine($"FIRESTORE_EMULATOR_HOST={server.Host}");
Console.WriteLine($"DALNELIO_ASSISTANT_ENDPOINT={server.BaseAddress}assistant");
Console.WriteLine($"DALNELIO_UPDATE_MANIFEST={server.BaseAddress}updates/manifest.json");
Console.WriteLine("Press Enter or Ctrl+C to stop.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
// Without a console input (run in the background) only Ctrl+C or ending the process stops it.
_ = Task.Run(() => { if (Console.ReadLine() != null) stop.TrySetResult(); });
await stop.Task;
return 0;
