/*
 * Stand-in for the online services: the accounts part. Accounts live in memory only. It answers
 * the Firebase Auth REST calls the program makes (signUp, signInWithPassword, update,
 * sendOobCode and the refresh-token exchange) with the JSON fields the program reads, and refuses
 * with the service's error codes, such as EMAIL_EXISTS or INVALID_LOGIN_CREDENTIALS. Tokens are
 * random strings the stand-in remembers, not signed tokens. No email is ever sent.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace FirebaseStandIn;

public sealed class AuthAccounts
{
    private readonly object gate = new();
    private readonly Dictionary<string, Account> byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Uid, DateTimeOffset Expires)> idTokens = new();
    private readonly Dictionary<string, string> refreshTokens = new();

    /// <summary>
    /// Seconds an ID token stays valid; Firebase uses one hour.
    /// </summary>
    public int IdTokenLifetime { get; set; } = 3600;

    /// <summary>
    /// The user ID an unexpired ID token belongs to, or null.
    /// </summary>
    public string? UserFor(string? idToken)
    {
        lock (gate)
        {
            return idToken != null && idTokens.TryGetValue(idToken, out var entry) && entry.Expires > DateTimeOffset.UtcNow ? entry.Uid : null;
        }
    }

    public JsonObject SignUp(JsonObject body)
    {
        string email = RequireEmail(body);
        string password = RequirePassword(body);
        if (password.Length < 6) throw new StandInError(400, "WEAK_PASSWORD : Password should be at least 6 characters");
        lock (gate)
        {
            if (byEmail.ContainsKey(email)) throw new StandInError(400, "EMAIL_EXISTS");
            var account = new Account(Convert.ToHexString(RandomNumberGenerator.GetBytes(14)).ToLowerInvariant(), email, password);
            byEmail[email] = account;
            return WithTokens(new JsonObject { ["localId"] = account.Uid, ["email"] = account.Email }, account.Uid);
        }
    }

    /// <summary>
    /// An unknown email and a wrong password give the same code, so the answer never tells which
    /// emails have accounts.
    /// </summary>
    public JsonObject SignIn(JsonObject body)
    {
        string email = RequireEmail(body);
        string password = RequirePassword(body);
        lock (gate)
        {
            if (!byEmail.TryGetValue(email, out var account) || account.Password != password) throw new StandInError(400, "INVALID_LOGIN_CREDENTIALS");
            return WithTokens(new JsonObject
            {
                ["localId"] = account.Uid,
                ["email"] = account.Email,
                ["displayName"] = account.DisplayName
            }, account.Uid);
        }
    }

    public JsonObject Update(JsonObject body)
    {
        lock (gate)
        {
            string uid = UserFor((string?)body["idToken"]) ?? throw new StandInError(400, "INVALID_ID_TOKEN");
            var account = byEmail.Values.First(item => item.Uid == uid);
            if (body["displayName"] is JsonValue name) account.DisplayName = (string?)name ?? string.Empty;
            return WithTokens(new JsonObject { ["localId"] = uid, ["email"] = account.Email, ["displayName"] = account.DisplayName }, uid);
        }
    }

    public JsonObject SendOobCode(JsonObject body)
    {
        if ((string?)body["requestType"] != "PASSWORD_RESET") throw new StandInError(400, "INVALID_REQ_TYPE");
        string email = RequireEmail(body);
        lock (gate)
        {
            if (!byEmail.ContainsKey(email)) throw new StandInError(400, "EMAIL_NOT_FOUND");
        }
        return new JsonObject { ["email"] = email };
    }

    /// <summary>
    /// The refresh-token exchange, sent as a form; its answer uses snake_case names.
    /// </summary>
    public JsonObject Refresh(IReadOnlyDictionary<string, string> form)
    {
        if (!form.TryGetValue("grant_type", out var grant) || grant != "refresh_token") throw new StandInError(400, "INVALID_GRANT_TYPE");
        lock (gate)
        {
            if (!form.TryGetValue("refresh_token", out var refresh) || !refreshTokens.TryGetValue(refresh, out var uid)) throw new StandInError(400, "INVALID_REFRESH_TOKEN");
            string idToken = NewToken();
            idTokens[idToken] = (uid, DateTimeOffset.UtcNow.AddSeconds(IdTokenLifetime));
            return new JsonObject
            {
                ["expires_in"] = IdTokenLifetime.ToString(),
                ["refresh_token"] = refresh,
                ["id_token"] = idToken
            };
        }
    }

    private JsonObject WithTokens(JsonObject answer, string uid)
    {
        string idToken = NewToken(), refresh = NewToken();
        idTokens[idToken] = (uid, DateTimeOffset.UtcNow.AddSeconds(IdTokenLifetime));
        refreshTokens[refresh] = uid;
        answer["idToken"] = idToken;
        answer["refreshToken"] = refresh;
        answer["expiresIn"] = IdTokenLifetime.ToString();
        return answer;
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string RequireEmail(JsonObject body)
    {
        string email = ((string?)body["email"])?.Trim() ?? string.Empty;
        if (email.Length == 0) throw new StandInError(400, "MISSING_EMAIL");
        int at = email.IndexOf('@');
        if (at < 1 || email.IndexOf('.', at) < at + 2 || email.EndsWith('.')) throw new StandInError(400, "INVALID_EMAIL");
        return email;
    }

    private static string RequirePassword(JsonObject body) =>
        (string?)body["password"] is { Length: > 0 } password ? password : throw new StandInError(400, "MISSING_PASSWORD");

    private sealed class Account(string uid, string email, string password)
    {
        public string Uid { get; } = uid;
        public string Email { get; } = email;
        public string Password { get; } = password;
        public string DisplayName { get; set; } = string.Empty;
    }
}

/// <summary>
/// A refusal sent back as the services' error body, with the code as message or status.
/// </summary>
public sealed class StandInError(int status, string code, string? message = null) : Exception(message ?? code)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
