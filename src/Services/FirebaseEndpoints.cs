/*
 * The base addresses of the online Firebase services. FIREBASE_AUTH_EMULATOR_HOST and
 * FIRESTORE_EMULATOR_HOST (host:port, the names Firebase's own emulators use) send the sign-in
 * calls and the Firestore calls over plain HTTP to that host instead, for example a local
 * stand-in. They are read on every call.
 */
namespace LanveZa.BridaLio.Services;

public static class FirebaseEndpoints
{
    /// <summary>
    /// The address of one auth service, such as identitytoolkit.googleapis.com; an emulator takes
    /// the service's host name as the first path segment.
    /// </summary>
    public static string Auth(string service) =>
        Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST") is { Length: > 0 } host
            ? $"http://{host}/{service}"
            : $"https://{service}";

    public static string Firestore =>
        Environment.GetEnvironmentVariable("FIRESTORE_EMULATOR_HOST") is { Length: > 0 } host
            ? $"http://{host}"
            : "https://firestore.googleapis.com";
}
