/*
 * The public Firebase Web settings that FirebaseConfigService reads from firebase-app-config.json:
 * the Web API key sent with every sign-in call, the project whose Firestore database and functions
 * the program uses, and the app ID. None of them is a secret.
 */
namespace LanveZa.BridaLio.Services;

public sealed class FirebasePublicConfig
{
    public string ApiKey { get; init; } = string.Empty;
    public string ProjectId { get; init; } = string.Empty;
    public string AppId { get; init; } = string.Empty;
}
