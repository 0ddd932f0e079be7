/*
 * One signed-in account: the user ID and ID token that the online calls send, the email and
 * display name the views show, and the refresh token and expiry time that renewing the ID token
 * needs.
 */
namespace LanveZa.BridaLio.Services;

public sealed record FirebaseSession(
    string UserId,
    string IdToken,
    string Email,
    string DisplayName,
    string RefreshToken,
    DateTimeOffset ExpiresAtUtc);
