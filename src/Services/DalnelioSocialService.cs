/*
 * Publishes, looks up and links user profiles in a Firestore database through its REST endpoints.
 * Every public method first asks the auth service for a valid session, then builds an anonymous
 * object shaped as Firestore typed fields through S, B and T. It passes that object to SendAsync,
 * which serialises it, attaches the session's bearer token and parses the JSON reply. Replies are
 * read back through Read, ReadBool and ParseProfile. Friend requests are documents keyed by sender
 * and receiver, and their status moves from pending to accepted.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanveZa.BridaLio.Services;

public sealed class DalnelioSocialService
{
    private readonly FirebaseAuthService auth;
    private readonly FirebasePublicConfig config;
    /// <summary>
    /// One client is shared by every instance, and any request that runs longer than 20 seconds is
    /// cancelled.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
    public DalnelioSocialService(FirebaseAuthService auth)
    {
        this.auth = auth;
        // Construction fails at once when the config cannot be loaded, so every live instance has
        // a ProjectId for building URLs.
        config = FirebaseConfigService.TryLoad(out _) ?? throw new InvalidOperationException("DALNELIO online services are unavailable.");
    }
    /// <summary>
    /// Trims and lowercases the value, then strips every character outside a-z, 0-9 and underscore,
    /// so " Neo-Tuner! " becomes "neotuner". A value made only of stripped characters yields an
    /// empty handle.
    /// </summary>
    public static string NormalizeHandle(string value) => Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9_]", "");
    /// <summary>
    /// Takes the first 6 bytes of the SHA-256 of the UID and writes them as 12 uppercase hex digits
    /// after the prefix. The same UID always gives the same ID.
    /// </summary>
    public static string PublicIdFor(string uid) { var hash = SHA256.HashData(Encoding.UTF8.GetBytes(uid)); return "DALNELIO-" + Convert.ToHexString(hash.AsSpan(0, 6)); }
    public async Task SaveProfileAsync(PublicDalnelioProfile profile, CancellationToken token = default)
    {
        var session = await auth.GetValidSessionAsync(token);
        // The document path below uses the session's user ID, so this check keeps a caller from
        // saving a profile under another UID.
        if (profile.Uid != session.UserId) throw new InvalidOperationException("Profile owner mismatch.");
        // The bio is trimmed and then cut to 180 characters, so a 200-character bio keeps its
        // first 180. The publicId is always recomputed from the UID and is never taken from the
        // caller.
        var body = new
        {
            fields = new
            {
                uid = S(profile.Uid),
                handle = S(NormalizeHandle(profile.Handle)),
                displayName = S(profile.DisplayName.Trim()),
                bio = S(profile.Bio.Trim()[..Math.Min(profile.Bio.Trim().Length, 180)]),
                avatarData = S(profile.AvatarData),
                cpu = S(profile.Cpu),
                gpu = S(profile.Gpu),
                ram = S(profile.Ram),
                activeProfile = S(profile.ActiveProfile),
                discoverable = B(profile.Discoverable),
                publicId = S(PublicIdFor(profile.Uid)),
                updatedAt = T(DateTimeOffset.UtcNow)
            }
        };
        // A PATCH without an update mask replaces every field of the document, or creates the
        // document if it is missing.
        await SendAsync(HttpMethod.Patch, DocumentUrl($"public_profiles/{session.UserId}"), body, session.IdToken, token);
    }
    public async Task<PublicDalnelioProfile?> FindByHandleAsync(string handle, CancellationToken token = default)
    {
        var session = await auth.GetValidSessionAsync(token);
        var trimmed = handle.Trim();
        // Input that starts with the prefix, in any letter case, is matched against publicId in
        // upper case, so "dalnelio-a1b2c3d4e5f6" is searched as "DALNELIO-A1B2C3D4E5F6". Any other
        // input is normalised and matched against handle.
        var byPublicId = trimmed.StartsWith("DALNELIO-", StringComparison.OrdinalIgnoreCase);
        var query = new
        {
            structuredQuery = new
            {
                from = new[] { new { collectionId = "public_profiles" } },
                where = EqualTo(byPublicId ? "publicId" : "handle", byPublicId ? trimmed.ToUpperInvariant() : NormalizeHandle(trimmed)),
                limit = 1
            }
        };
        using var doc = await SendAsync(HttpMethod.Post, RunQueryUrl(), query, session.IdToken, token);
        // runQuery returns an array, and entries without a "document" property are skipped.
        // Because of limit 1, a match that is not discoverable gives null rather than a search for
        // another match.
        foreach (var item in doc.RootElement.EnumerateArray())
            if (item.TryGetProperty("document", out var document))
            {
                var candidate = ParseProfile(document);
                if (candidate.Discoverable) return candidate;
            }
        return null;
    }
    public async Task SendFriendRequestAsync(PublicDalnelioProfile profile, CancellationToken token = default)
    {
        var session = await auth.GetValidSessionAsync(token);
        if (profile.Uid == session.UserId) throw new InvalidOperationException("You cannot add your own profile.");
        // The ID joins sender and receiver, so sending again overwrites the same document and
        // resets a pending request; an accepted one is left as it is, so the friendship stays. A
        // request in the opposite direction is a separate document.
        var requestId = $"{session.UserId}_{profile.Uid}";
        var accepted = new { structuredQuery = new { from = new[] { new { collectionId = "friend_requests" } }, where = new { compositeFilter = new { op = "AND", filters = new[] { EqualTo("senderUid", session.UserId), EqualTo("receiverUid", profile.Uid), EqualTo("status", "accepted") } } }, limit = 1 } };
        using (var sent = await SendAsync(HttpMethod.Post, RunQueryUrl(), accepted, session.IdToken, token))
            if (sent.RootElement.EnumerateArray().Any(item => item.TryGetProperty("document", out _))) return;
        var body = new { fields = new { senderUid = S(session.UserId), senderName = S(session.DisplayName), receiverUid = S(profile.Uid), status = S("pending"), createdAt = T(DateTimeOffset.UtcNow) } };
        await SendAsync(HttpMethod.Patch, DocumentUrl($"friend_requests/{requestId}"), body, session.IdToken, token);
    }
    public async Task<IReadOnlyList<FriendRequestInfo>> ReadIncomingAsync(CancellationToken token = default)
    {
        var session = await auth.GetValidSessionAsync(token);
        var query = new { structuredQuery = new { from = new[] { new { collectionId = "friend_requests" } }, where = new { compositeFilter = new { op = "AND", filters = new[] { EqualTo("receiverUid", session.UserId), EqualTo("status", "pending") } } }, limit = 50 } };
        using var doc = await SendAsync(HttpMethod.Post, RunQueryUrl(), query, session.IdToken, token);
        var result = new List<FriendRequestInfo>();
        // The query asks only for pending requests, so accepted ones never count toward the limit
        // of 50. The request ID is the last path segment of the document name.
        foreach (var item in doc.RootElement.EnumerateArray()) if (item.TryGetProperty("document", out var document)) { var fields = document.GetProperty("fields"); var status = Read(fields, "status"); if (status == "pending") result.Add(new(document.GetProperty("name").GetString()?.Split('/').Last() ?? "", Read(fields, "senderUid"), Read(fields, "senderName"), status)); }
        return result;
    }
    public async Task AcceptAsync(FriendRequestInfo request, CancellationToken token = default)
    {
        var session = await auth.GetValidSessionAsync(token);
        var body = new { fields = new { status = S("accepted"), acceptedAt = T(DateTimeOffset.UtcNow) } };
        // The update mask limits the write to status and acceptedAt, so the sender and receiver
        // fields stay in place.
        await SendAsync(HttpMethod.Patch, DocumentUrl($"friend_requests/{request.Id}") + "?updateMask.fieldPaths=status&updateMask.fieldPaths=acceptedAt", body, session.IdToken, token);
    }
    private string DocumentUrl(string path) => $"{FirebaseEndpoints.Firestore}/v1/projects/{config.ProjectId}/databases/(default)/documents/{path}";
    private string RunQueryUrl() => $"{FirebaseEndpoints.Firestore}/v1/projects/{config.ProjectId}/databases/(default)/documents:runQuery";
    private static object S(string value) => new { stringValue = value };
    private static object B(bool value) => new { booleanValue = value };
    /// <summary>
    /// A runQuery filter that matches documents whose string field holds exactly this value.
    /// </summary>
    private static object EqualTo(string field, string value) => new { fieldFilter = new { field = new { fieldPath = field }, op = "EQUAL", value = S(value) } };
    /// <summary>
    /// Writes the time in UTC in round-trip ISO 8601 form.
    /// </summary>
    private static object T(DateTimeOffset value) => new { timestampValue = value.ToUniversalTime().ToString("O") };
    /// <summary>
    /// A field that is missing or holds no string value reads as an empty string.
    /// </summary>
    private static string Read(JsonElement fields, string name) => fields.TryGetProperty(name, out var v) && v.TryGetProperty("stringValue", out var s) ? s.GetString() ?? "" : "";
    /// <summary>
    /// A field that is missing or not a boolean reads as false.
    /// </summary>
    private static bool ReadBool(JsonElement fields, string name) => fields.TryGetProperty(name, out var v) && v.TryGetProperty("booleanValue", out var b) && b.GetBoolean();
    private static PublicDalnelioProfile ParseProfile(JsonElement document)
    {
        var fields = document.GetProperty("fields");
        var uid = Read(fields, "uid");
        var publicId = Read(fields, "publicId");
        // A blank stored publicId falls back to the ID derived from the UID.
        return new(uid, Read(fields, "handle"), Read(fields, "displayName"), Read(fields, "bio"), Read(fields, "avatarData"), Read(fields, "cpu"), Read(fields, "gpu"), Read(fields, "ram"), Read(fields, "activeProfile"), ReadBool(fields, "discoverable"), string.IsNullOrWhiteSpace(publicId) ? PublicIdFor(uid) : publicId);
    }
    private static async Task<JsonDocument> SendAsync(HttpMethod method, string url, object body, string idToken, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, url) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var response = await Client.SendAsync(request, token);
        // The body is read before the status check, but a failure reports only the status code. An
        // empty successful body parses as an empty object.
        var raw = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"DALNELIO online service returned {(int)response.StatusCode}.");
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
    }
}
