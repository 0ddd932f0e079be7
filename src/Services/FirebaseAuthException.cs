/*
 * A failure of the account, licence or online services, carrying the service's error code (for
 * example EMAIL_EXISTS, INVALID_LOGIN_CREDENTIALS or CODE_NOT_FOUND), which the views turn into
 * their own localized text, and a message in plain words.
 */
namespace LanveZa.BridaLio.Services;

public sealed class FirebaseAuthException : Exception
{
    public string Code { get; }

    public FirebaseAuthException(string code, string message) : base(message)
    {
        Code = code;
    }
}
