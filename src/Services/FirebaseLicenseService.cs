/*
 * Redeems activation codes and reads license state through the Firestore REST API, sending an ID
 * token from FirebaseAuthService with every request. Each public method checks that the public
 * configuration loaded, gets a valid session, reads documents by GET and writes through one commit
 * call whose preconditions make a redemption all-or-nothing. The license lives at licenses/{user
 * ID} and the code at activation_codes/{code}. A device is identified by a SHA-256 hash of machine
 * identity, and at most two are kept per license. Firestore error bodies become
 * FirebaseAuthException codes with user-facing messages.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// DALNELIO activation and server-side validation. An activation code redeems a
/// lifetime license stored in Firestore, bound to at most two devices.
/// </summary>
public sealed class FirebaseLicenseService
{
    /// <summary>
    /// Shared by every instance; the 25-second timeout bounds every Firestore read and commit.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(25) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly FirebaseAuthService authentication;
    private readonly FirebasePublicConfig? config;

    public FirebaseLicenseService(FirebaseAuthService authentication)
    {
        this.authentication = authentication;
        // The load error is discarded; a null config makes every public call fail with
        // NOT_CONFIGURED through EnsureConfigured instead of failing construction.
        config = FirebaseConfigService.TryLoad(out _);
    }

    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        FirebaseSession session = await authentication.GetValidSessionAsync(cancellationToken);
        using JsonDocument? document = await GetDocumentAsync($"licenses/{session.UserId}", session.IdToken, cancellationToken, allowMissing: true);
        // A missing license document is reported as an inactive "none" plan with zero days rather
        // than as an error.
        return document == null ? new LicenseStatus(false, "none", false, null, 0) : ParseLicense(document.RootElement);
    }

    public async Task<LicenseStatus> RedeemAsync(string code, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        // Normalizing first rejects malformed input before any network call and gives the exact
        // upper-case form that must match the stored code field.
        string normalized = NormalizeCode(code);
        FirebaseSession session = await authentication.GetValidSessionAsync(cancellationToken);
        // NormalizeCode lets through only ASCII letters, digits and hyphens, so escaping leaves
        // the text unchanged; the commit paths below use the normalized text directly.
        string encodedCode = Uri.EscapeDataString(normalized);

        using JsonDocument? codeDocument = await GetDocumentAsync($"activation_codes/{encodedCode}", session.IdToken, cancellationToken, allowMissing: true)
            ?? throw new FirebaseAuthException("CODE_NOT_FOUND", "Activation code not found.");

        JsonElement codeRecord = codeDocument.RootElement;
        JsonElement fields = codeRecord.GetProperty("fields");
        // Checks run in order: already used, stored code text differs, non-lifetime type, then a
        // past claim deadline. A missing licenseType counts as lifetime, and a missing or
        // unparsable deadline never expires the code.
        if (ReadBoolean(fields, "isUsed"))
        {
            throw new FirebaseAuthException("CODE_USED", "This activation code has already been used.");
        }
        if (!string.Equals(ReadString(fields, "code", ""), normalized, StringComparison.Ordinal))
        {
            throw new FirebaseAuthException("INVALID_CODE", "The activation code is not valid.");
        }
        if (!string.Equals(ReadString(fields, "licenseType", "lifetime"), "lifetime", StringComparison.OrdinalIgnoreCase))
        {
            throw new FirebaseAuthException("INVALID_CODE", "This code does not grant a supported DALNELIO license.");
        }
        if (DateTimeOffset.TryParse(ReadStringValue(fields, "claimDeadline", "timestampValue"), out DateTimeOffset claimDeadline) &&
            claimDeadline < DateTimeOffset.UtcNow)
        {
            throw new FirebaseAuthException("CODE_EXPIRED", "The community redemption period for this code has ended.");
        }
        // The document's updateTime serves as a version, so the code write below succeeds only if
        // the code document is unchanged since this read.
        string codeVersion = codeRecord.GetProperty("updateTime").GetString()
            ?? throw new FirebaseAuthException("INVALID_CODE", "El código no tiene una versión válida.");

        string databasePath = $"projects/{config!.ProjectId}/databases/(default)";
        string codePath = $"{databasePath}/documents/activation_codes/{normalized}";
        string licensePath = $"{databasePath}/documents/licenses/{session.UserId}";
        // The redeeming device is bound right away, so a new license starts with one of its two
        // device slots used.
        string deviceHash = CurrentDeviceHash();
        var operations = new
        {
            writes = new object[]
            {
                new
                {
                    // The first write marks the code used by this user, touching only the masked
                    // fields and stamping redeemedAt with server time, and depends on the version
                    // read above, so two users racing for one code cannot both pass it.
                    update = new
                    {
                        name = codePath,
                        fields = new Dictionary<string, object?>
                        {
                            ["isUsed"] = new { booleanValue = true },
                            ["redeemedBy"] = new { stringValue = session.UserId }
                        }
                    },
                    updateMask = new { fieldPaths = new[] { "isUsed", "redeemedBy" } },
                    updateTransforms = new object[] { new { fieldPath = "redeemedAt", setToServerValue = "REQUEST_TIME" } },
                    currentDocument = new { updateTime = codeVersion }
                },
                new
                {
                    update = new
                    {
                        name = licensePath,
                        fields = new Dictionary<string, object?>
                        {
                            ["uid"] = new { stringValue = session.UserId },
                            ["plan"] = new { stringValue = "lifetime" },
                            ["active"] = new { booleanValue = true },
                            ["lifetime"] = new { booleanValue = true },
                            ["activationCodeId"] = new { stringValue = normalized },
                            ["deviceLimit"] = new { integerValue = "2" },
                            ["deviceHashes"] = new { arrayValue = new { values = new object[] { new { stringValue = deviceHash } } } }
                        }
                    },
                    updateTransforms = new object[] { new { fieldPath = "startsAt", setToServerValue = "REQUEST_TIME" } },
                    currentDocument = new { exists = false }
                }
            }
        };

        // Firestore applies both writes of one commit atomically: the license write requires that
        // no license exists yet, so an account that already holds one fails the whole commit and
        // the code stays unused. Status is then re-read from the server, not built locally.
        await SendCommitAsync(operations, session.IdToken, cancellationToken);
        return await GetStatusAsync(cancellationToken);
    }

    public async Task RegisterCurrentDeviceAsync(CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        FirebaseSession session = await authentication.GetValidSessionAsync(cancellationToken);
        using JsonDocument document = await GetDocumentAsync($"licenses/{session.UserId}", session.IdToken, cancellationToken, allowMissing: false)
            ?? throw new FirebaseAuthException("LICENSE_REQUIRED", "Se requiere una licencia DALNELIO activa.");

        // Only string entries are collected; a missing array yields an empty list, so the current
        // device is then appended.
        List<string> deviceHashes = ReadStringArray(document.RootElement.GetProperty("fields"), "deviceHashes");
        string deviceHash = CurrentDeviceHash();
        // An already-registered device returns without writing, so repeated calls on the same
        // machine never use up a slot.
        if (deviceHashes.Contains(deviceHash, StringComparer.Ordinal))
        {
            return;
        }
        // Example: with two stored hashes and a new machine, Count is 2, so registration is
        // refused; with one, the append below makes it two.
        if (deviceHashes.Count >= 2)
        {
            throw new FirebaseAuthException("DEVICE_LIMIT", "Esta licencia alcanzó el límite de dos dispositivos.");
        }

        string databasePath = $"projects/{config!.ProjectId}/databases/(default)";
        var operations = new
        {
            writes = new object[]
            {
                new
                {
                    // appendMissingElements adds the hash only if it is absent, and exists = true
                    // fails the commit if the license was deleted after the read.
                    transform = new
                    {
                        document = $"{databasePath}/documents/licenses/{session.UserId}",
                        fieldTransforms = new[]
                        {
                            new
                            {
                                fieldPath = "deviceHashes",
                                appendMissingElements = new { values = new[] { new { stringValue = deviceHash } } }
                            }
                        }
                    },
                    currentDocument = new { exists = true }
                }
            }
        };
        await SendCommitAsync(operations, session.IdToken, cancellationToken);
    }

    /// <summary>
    /// With allowMissing, a 404 becomes null; any other failure status, including 404 when
    /// allowMissing is false, throws the translated exception. The caller must dispose the returned
    /// document.
    /// </summary>
    private async Task<JsonDocument?> GetDocumentAsync(string path, string idToken, CancellationToken cancellationToken, bool allowMissing)
    {
        EnsureConfigured();
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{FirebaseEndpoints.Firestore}/v1/projects/{config!.ProjectId}/databases/(default)/documents/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
        if (allowMissing && response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        string json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateException(json, response.StatusCode);
        }
        return JsonDocument.Parse(json);
    }

    private async Task SendCommitAsync(object payload, string idToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{FirebaseEndpoints.Firestore}/v1/projects/{config!.ProjectId}/databases/(default)/documents:commit")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
        string error = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateException(error, response.StatusCode);
        }
    }

    private static LicenseStatus ParseLicense(JsonElement root)
    {
        JsonElement fields = root.GetProperty("fields");
        // Lifetime if either the lifetime flag is true or the plan text is "lifetime" in any
        // letter case.
        bool isLifetime = ReadBoolean(fields, "lifetime") ||
            string.Equals(ReadString(fields, "plan", ""), "lifetime", StringComparison.OrdinalIgnoreCase);
        bool isActive = ReadBoolean(fields, "active");
        DateTimeOffset? expiresAt = DateTimeOffset.TryParse(ReadStringValue(fields, "expiresAt", "timestampValue"), out DateTimeOffset parsedExpiration) ? parsedExpiration : null;
        // A non-lifetime license stays active only with an expiry strictly in the future; with no
        // expiry the comparison is false, so it is deactivated.
        if (isActive && !isLifetime && !(expiresAt > DateTimeOffset.UtcNow))
        {
            isActive = false;
        }
        // Days round up with a floor of 1: an expiry 2.3 days away gives 3, one two hours away
        // gives 1. Lifetime licenses report int.MaxValue instead.
        int days = isActive && expiresAt.HasValue
            ? Math.Max(1, (int)Math.Ceiling((expiresAt.Value - DateTimeOffset.UtcNow).TotalDays))
            : 0;
        return new LicenseStatus(isActive, ReadString(fields, "plan", "none"), isLifetime, expiresAt, isLifetime ? int.MaxValue : days);
    }

    private static string NormalizeCode(string code)
    {
        string normalized = code.Trim().ToUpperInvariant();
        // After trimming and upper-casing, the text must be 10 to 64 characters long and start
        // with the nine-character prefix, so at least one character must follow it. Only ASCII
        // letters, digits and hyphens are allowed.
        if (normalized.Length < 10 || normalized.Length > 64 || !normalized.StartsWith("DALNELIO-", StringComparison.Ordinal) || normalized.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
        {
            throw new FirebaseAuthException("INVALID_CODE", "Enter a valid DALNELIO activation code.");
        }
        return normalized;
    }

    private static string CurrentDeviceHash()
    {
        // If MachineGuid is absent or blank, the machine name and OS version are used instead;
        // these can change after a rename or OS update and then give a different hash.
        string? source = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString();
        if (string.IsNullOrWhiteSpace(source))
        {
            source = $"{Environment.MachineName}|{Environment.OSVersion.Version}";
        }
        // The source is joined with the prefix and the OS bitness before hashing, and
        // Convert.ToHexString yields 64 upper-case hex characters, which the ordinal comparison in
        // RegisterCurrentDeviceAsync relies on.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"DALNELIO|{source}|{Environment.Is64BitOperatingSystem}")));
    }

    /// <summary>
    /// Firestore wraps each field in a typed value object; these readers unwrap one type and give
    /// false, null or the fallback when the field or that type key is missing.
    /// </summary>
    private static bool ReadBoolean(JsonElement fields, string name) =>
        fields.TryGetProperty(name, out JsonElement field) && field.TryGetProperty("booleanValue", out JsonElement value) && value.GetBoolean();

    private static int ReadInteger(JsonElement fields, string name, int fallback) =>
        int.TryParse(ReadStringValue(fields, name, "integerValue"), out int value) ? value : fallback;

    private static string ReadString(JsonElement fields, string name, string fallback = "") =>
        ReadStringValue(fields, name, "stringValue") ?? fallback;

    private static string? ReadStringValue(JsonElement fields, string name, string valueName) =>
        fields.TryGetProperty(name, out JsonElement field) && field.TryGetProperty(valueName, out JsonElement value) ? value.GetString() : null;

    private static List<string> ReadStringArray(JsonElement fields, string name)
    {
        var values = new List<string>();
        if (fields.TryGetProperty(name, out JsonElement field) &&
            field.TryGetProperty("arrayValue", out JsonElement array) &&
            array.TryGetProperty("values", out JsonElement value))
        {
            foreach (JsonElement element in value.EnumerateArray())
            {
                if (element.TryGetProperty("stringValue", out JsonElement text) && text.GetString() is { } stringValue)
                {
                    values.Add(stringValue);
                }
            }
        }
        return values;
    }

    private void EnsureConfigured()
    {
        if (config == null)
        {
            throw new FirebaseAuthException("NOT_CONFIGURED", "DALNELIO Account services are unavailable in this installation.");
        }
    }

    /// <summary>
    /// The HTTP status sets the first code, 403 as PERMISSION_DENIED and others as HTTP_ plus the
    /// number. A status string in the error body replaces it, and an unparsable body keeps it.
    /// </summary>
    private static FirebaseAuthException CreateException(string json, HttpStatusCode status)
    {
        string code = status == HttpStatusCode.Forbidden ? "PERMISSION_DENIED" : $"HTTP_{(int)status}";
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("error", out JsonElement error) &&
                error.TryGetProperty("status", out JsonElement status2))
            {
                code = status2.GetString() ?? code;
            }
        }
        catch
        {
        }

        // FAILED_PRECONDITION and ALREADY_EXISTS are what the commit preconditions in RedeemAsync
        // produce when the code version changed or a license already exists.
        string message = code switch
        {
            "ALREADY_EXISTS" or "FAILED_PRECONDITION" => "This account is already active or the code was redeemed at the same time.",
            "PERMISSION_DENIED" => "The activation code could not be redeemed. It may already be in use.",
            "UNAUTHENTICATED" => "Your session expired. Sign in again.",
            "NOT_FOUND" => "The activation code or access record was not found.",
            _ => "DALNELIO could not validate the activation right now. Try again."
        };
        return new FirebaseAuthException(code, message);
    }
}
