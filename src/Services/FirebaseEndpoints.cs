/*
 * The base addresses of the online Firebase services. In Debug builds, FIREBASE_AUTH_EMULATOR_HOST
 * and FIRESTORE_EMULATOR_HOST (host:port, the names Firebase's own emulators use) send the sign-in
 * calls and the Firestore calls over plain HTTP to that host instead, for example a local
 * stand-in. They are read on every call. Release builds ignore them, so no local server can
 * answer for the licence there.
 */
namespace LanveZa.BridaLio.Services;

public static class FirebaseEndpoints
{
    /// <summary>
    /// The address of one auth service, such as identitytoolkit.googleapis.com; an emulator takes
    /// the service's host name as the first path segment.
    /// </summary>
    public static string Auth(string service) =>
        EmulatorHost("FIREBASE_AUTH_EMULATOR_HOST") is { } host
            ? $"http://{host}/{service}"
            : $"https://{service}";

    public static string Firestore =>
        EmulatorHost("FIRESTORE_EMULATOR_HOST") is { } host
            ? $"http://{host}"
            : "https://firestore.googleapis.com";

    /// <summary>
    /// The emulator host set in the named variable; always null in Release builds.
    /// </summary>
    private static string? EmulatorHost(string name)
    {
#if DEBUG
        return Environment.GetEnvironmentVariable(name) is { Length: > 0 } host ? host : null;
#else
        return null;
#endif
    }
}
