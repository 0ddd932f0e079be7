/*
 * The program's client of the Firebase Auth REST API. It creates accounts (and then sets their
 * display name), signs in with email and password, asks for password-reset emails and renews the
 * short-lived ID token with the refresh token whenever a caller needs a valid session. Error
 * bodies become FirebaseAuthException with the service's code. The session is kept across
 * restarts in session.json in the app's AppData folder, with the refresh token encrypted for the
 * current Windows user (DPAPI); the password is never stored. A session that cannot be written or
 * read back lasts until the program closes.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanveZa.BridaLio.Services;

public sealed class FirebaseAuthService
{
    /// <summary>
    /// Shared by every instance; the 25-second timeout bounds every auth call.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Extra input to the DPAPI encryption, so other programs of the same Windows user that call
    /// DPAPI without it cannot decrypt the stored token.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DALNELIO account session");
    private readonly FirebasePublicConfig? config;
    private readonly string sessionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio", "session.json");
    /// <summary>
    /// Lets one renewal run at a time, so calls that find the token expired together send one
    /// refresh request.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);

    public FirebaseAuthService()
    {
        // Without the public config no call can be made, so no stored session is restored either.
        config = FirebaseConfigService.TryLoad(out _);
        if (config != null) Session = LoadSession();
    }

    public bool IsConfigured => config != null;

    public bool IsSignedIn => Session != null;

    public FirebaseSession? Session { get; private set; }

    /// <summary>
    /// Raised when an account signs in or out; a renewed ID token alone does not raise it.
    /// </summary>
    public event EventHandler? SessionChanged;

    /// <summary>
    /// Creates the account, then sets its display name when one is given, and signs it in.
    /// </summary>
    public async Task<FirebaseSession> RegisterAsync(string email, string password, string displayName, CancellationToken cancellationToken = default)
    {
        using var created = await PostAsync("accounts:signUp", new { email = RequireEmail(email), password, returnSecureToken = true }, cancellationToken);
        FirebaseSession session = ReadSession(created.RootElement);
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            using var updated = await PostAsync("accounts:update", new { idToken = session.IdToken, displayName = displayName.Trim(), returnSecureToken = true }, cancellationToken);
            JsonElement root = updated.RootElement;
            // The update may hand out a new token pair; otherwise the first one stays valid.
            bool renewed = Read(root, "idToken") != null;
            session = session with
            {
                DisplayName = Read(root, "displayName") ?? displayName.Trim(),
                IdToken = Read(root, "idToken") ?? session.IdToken,
                RefreshToken = Read(root, "refreshToken") ?? session.RefreshToken,
                ExpiresAtUtc = renewed ? ExpiryFrom(Read(root, "expiresIn")) : session.ExpiresAtUtc
            };
        }
        SetSession(session);
        return session;
    }

    public async Task<FirebaseSession> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var response = await PostAsync("accounts:signInWithPassword", new { email = RequireEmail(email), password, returnSecureToken = true }, cancellationToken);
        FirebaseSession session = ReadSession(response.RootElement);
        SetSession(session);
        return session;
    }

    public async Task SendPasswordResetAsync(string email, CancellationToken cancellationToken = default)
    {
        using var _ = await PostAsync("accounts:sendOobCode", new { requestType = "PASSWORD_RESET", email = RequireEmail(email) }, cancellationToken);
    }

    /// <summary>
    /// Forgets the session here and on disk; the account itself stays.
    /// </summary>
    public void SignOut()
    {
        Session = null;
        try { File.Delete(sessionPath); }
        catch { }
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The current session with an ID token valid for at least another minute, renewed through
    /// the refresh token when it is older. Signed out, or when the service refuses the refresh
    /// token (then it signs out), it throws UNAUTHENTICATED.
    /// </summary>
    public async Task<FirebaseSession> GetValidSessionAsync(CancellationToken cancellationToken = default)
    {
        FirebaseSession current = Session ?? throw SignedOut();
        if (current.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)) return current;
        await refreshGate.WaitAsync(cancellationToken);
        try
        {
            // Another call may have renewed the token, or the user signed out, while this one
            // waited.
            current = Session ?? throw SignedOut();
            if (current.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)) return current;
            EnsureConfigured();
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{FirebaseEndpoints.Auth("securetoken.googleapis.com")}/v1/token?key={Uri.EscapeDataString(config!.ApiKey)}")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = current.RefreshToken
                })
            };
            JsonDocument document;
            try { document = await SendAsync(request, cancellationToken); }
            catch (FirebaseAuthException)
            {
                // The service refused the refresh token, so the session is over.
                if (Session == current) SignOut();
                throw SignedOut();
            }
            using var _ = document;
            JsonElement root = document.RootElement;
            FirebaseSession renewed = current with
            {
                IdToken = Read(root, "id_token") ?? throw new FirebaseAuthException("INVALID_RESPONSE", "The account service sent no token."),
                RefreshToken = Read(root, "refresh_token") ?? current.RefreshToken,
                ExpiresAtUtc = ExpiryFrom(Read(root, "expires_in"))
            };
            // A sign-out during the request wins: the renewed token is returned to this caller
            // but not kept.
            if (Session == current)
            {
                Session = renewed;
                SaveSession(renewed);
            }
            return renewed;
        }
        finally
        {
            refreshGate.Release();
        }
    }

    private void SetSession(FirebaseSession session)
    {
        Session = session;
        SaveSession(session);
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task<JsonDocument> PostAsync(string method, object body, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{FirebaseEndpoints.Auth("identitytoolkit.googleapis.com")}/v1/{method}?key={Uri.EscapeDataString(config!.ApiKey)}")
        {
            Content = JsonContent.Create(body)
        };
        return await SendAsync(request, cancellationToken);
    }

    private static async Task<JsonDocument> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
        string json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw CreateException(json, (int)response.StatusCode);
        return JsonDocument.Parse(json);
    }

    /// <summary>
    /// The service puts its code first in error.message, sometimes followed by " : " and an
    /// explanation, as in "WEAK_PASSWORD : Password should be at least 6 characters". A body
    /// without one keeps HTTP_ plus the status number.
    /// </summary>
    private static FirebaseAuthException CreateException(string json, int status)
    {
        string code = $"HTTP_{status}";
        string message = "The DALNELIO Account service refused the request.";
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("error", out JsonElement error) &&
                error.TryGetProperty("message", out JsonElement text) && text.GetString() is { Length: > 0 } serviceMessage)
            {
                message = serviceMessage;
                code = serviceMessage.Split(" : ", 2)[0].Trim();
            }
        }
        catch (JsonException)
        {
        }
        return new FirebaseAuthException(code, message);
    }

    /// <summary>
    /// Reads the fields that signUp, signInWithPassword and update answer with.
    /// </summary>
    private static FirebaseSession ReadSession(JsonElement root) => new(
        Read(root, "localId") ?? throw new FirebaseAuthException("INVALID_RESPONSE", "The account service sent no user ID."),
        Read(root, "idToken") ?? throw new FirebaseAuthException("INVALID_RESPONSE", "The account service sent no token."),
        Read(root, "email") ?? string.Empty,
        Read(root, "displayName") ?? string.Empty,
        Read(root, "refreshToken") ?? string.Empty,
        ExpiryFrom(Read(root, "expiresIn")));

    /// <summary>
    /// The service gives the lifetime in seconds as text; one hour when it is missing.
    /// </summary>
    private static DateTimeOffset ExpiryFrom(string? seconds) =>
        DateTimeOffset.UtcNow.AddSeconds(int.TryParse(seconds, out int value) ? value : 3600);

    private static string? Read(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string RequireEmail(string email) =>
        string.IsNullOrWhiteSpace(email) ? throw new FirebaseAuthException("EMAIL_REQUIRED", "Enter an email address.") : email;

    private static FirebaseAuthException SignedOut() => new("UNAUTHENTICATED", "Sign in to your DALNELIO Account.");

    private void EnsureConfigured()
    {
        if (config == null)
        {
            throw new FirebaseAuthException("NOT_CONFIGURED", "DALNELIO Account services are unavailable in this installation.");
        }
    }

    /// <summary>
    /// Writes the account and the encrypted refresh token. Any failure, including DPAPI being
    /// unavailable, leaves the session in memory only.
    /// </summary>
    private void SaveSession(FirebaseSession session)
    {
        try
        {
            byte[] token = ProtectedData.Protect(Encoding.UTF8.GetBytes(session.RefreshToken), Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
            File.WriteAllText(sessionPath, JsonSerializer.Serialize(new StoredSession(session.UserId, session.Email, session.DisplayName, Convert.ToBase64String(token))));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The ID token is not stored, so a restored session starts expired and the first
    /// GetValidSessionAsync renews it. A file that cannot be read or decrypted gives no session.
    /// </summary>
    private FirebaseSession? LoadSession()
    {
        try
        {
            if (!File.Exists(sessionPath)) return null;
            StoredSession? stored = JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(sessionPath));
            if (stored == null || string.IsNullOrWhiteSpace(stored.UserId) || string.IsNullOrWhiteSpace(stored.RefreshToken)) return null;
            byte[] token = ProtectedData.Unprotect(Convert.FromBase64String(stored.RefreshToken), Entropy, DataProtectionScope.CurrentUser);
            return new FirebaseSession(stored.UserId, string.Empty, stored.Email, stored.DisplayName, Encoding.UTF8.GetString(token), DateTimeOffset.MinValue);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private sealed record StoredSession(string UserId, string Email, string DisplayName, string RefreshToken);
}
