/*
 * Sends a user's question, together with a snapshot of current hardware readings, to an assistant
 * and returns its text answer, or null. The constructor picks a backend endpoint: an environment
 * variable if one is set, otherwise an address built from the project ID in the Firebase public
 * config. AskAsync uses that backend whenever the endpoint parses as an absolute URI, sending a
 * bearer ID token from the sign-in service. Only when there is no such endpoint does it call the
 * Gemini API directly, with a key read from the environment. Each path has its own reader for the
 * reply body.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanveZa.BridaLio.Services;

/// <summary>Calls the owner-protected assistant. No durable secret is stored locally.</summary>
public sealed class AssistantService
{
    private readonly FirebaseAuthService authentication;
    private readonly string? backendEndpoint;
    /// <summary>
    /// Read once per instance; the first variable wins, and the second is only consulted when the
    /// first is unset.
    /// </summary>
    private readonly string? developmentApiKey = Environment.GetEnvironmentVariable("GEMINI_API_KEY") ?? Environment.GetEnvironmentVariable("GOOGLE_API_KEY");
    /// <summary>
    /// Static, so every instance shares one client; a request running past 35 seconds is cancelled
    /// with an exception rather than returning null.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(35) };
    /// <summary>
    /// The backend body (web defaults) and the fallback prompt (names as written); both write a
    /// missing (NaN) reading as the named literal "NaN" instead of throwing.
    /// </summary>
    private static readonly JsonSerializerOptions BackendJson = new(JsonSerializerDefaults.Web) { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    private static readonly JsonSerializerOptions PromptJson = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    public AssistantService(FirebaseAuthService authentication)
    {
        this.authentication = authentication;
        string? configuredEndpoint = Environment.GetEnvironmentVariable("DALNELIO_ASSISTANT_ENDPOINT");
        FirebasePublicConfig? publicConfig = FirebaseConfigService.TryLoad(out _);
        // An explicit endpoint overrides the config; with neither, the field stays null, the URI
        // check in AskAsync fails, and only the key fallback can answer.
        backendEndpoint = !string.IsNullOrWhiteSpace(configuredEndpoint)
            ? configuredEndpoint
            : publicConfig is null ? null : $"https://us-central1-{publicConfig.ProjectId}.cloudfunctions.net/assistant";
    }

    /// <summary>
    /// True either when a signed-in user can reach a parsable backend address or when a development
    /// key exists.
    /// </summary>
    public bool IsConfigured =>
        (authentication.IsSignedIn && Uri.TryCreate(backendEndpoint, UriKind.Absolute, out _)) ||
        !string.IsNullOrWhiteSpace(developmentApiKey);

    public async Task<string?> AskAsync(string question, TelemetrySnapshot snapshot, bool spanish, CancellationToken cancellationToken = default)
    {
        // A blank question returns null before any network call or session lookup.
        if (string.IsNullOrWhiteSpace(question)) return null;

        // Property names become JSON keys; JsonContent.Create applies web defaults (camelCase, so
        // drive.Name becomes "name"), while JsonSerializer.Serialize in the fallback keeps names
        // as written. The drive projection is lazy and is enumerated only during serialization.
        var context = new
        {
            cpu = new { name = snapshot.CpuName, load = snapshot.CpuLoad, temperature = snapshot.CpuTemperature, clock = snapshot.CpuClock },
            gpu = new { name = snapshot.GpuName, load = snapshot.GpuLoad, temperature = snapshot.GpuTemperature, clock = snapshot.GpuClock },
            memory = new { load = snapshot.MemoryLoad, usedGb = snapshot.UsedMemoryGb, totalGb = snapshot.TotalMemoryGb },
            network = new { downloadMbps = snapshot.DownloadMbps, uploadMbps = snapshot.UploadMbps },
            drives = snapshot.Drives.Select(drive => new
            {
                drive.Name,
                drive.Label,
                drive.Format,
                type = drive.Type.ToString(),
                drive.TotalGb,
                drive.FreeGb
            }),
            processes = snapshot.ProcessCount
        };

        if (Uri.TryCreate(backendEndpoint, UriKind.Absolute, out var endpoint))
        {
            // The session is fetched before the request is built because its ID token goes into
            // the Authorization header.
            var session = await authentication.GetValidSessionAsync(cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = JsonContent.Create(new { question, language = spanish ? "es" : "en", context }, options: BackendJson)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
            using var response = await Client.SendAsync(request, cancellationToken);
            // A non-success status throws HttpRequestException instead of returning null, so
            // callers must handle that exception.
            response.EnsureSuccessStatusCode();
            return await ReadAnswerAsync(response, cancellationToken);
        }

        // Development-only fallback for maintainers.
        if (string.IsNullOrWhiteSpace(developmentApiKey)) return null;

        // The language flag selects both the instruction text and, on the backend path, the
        // "es"/"en" code.
        string instruction = spanish
            ? "Eres el Asistente DALNELIO. Responde solamente sobre DALNELIO Optimizer, Windows, hardware, gaming, rendimiento, latencia, red y diagnóstico. Usa las mediciones proporcionadas, distingue hechos de hipótesis, no prometas FPS ni ping y recomienda primero acciones seguras y reversibles. Rechaza brevemente cualquier tema ajeno. Responde en español."
            : "You are DALNELIO Assistant. Answer only about DALNELIO Optimizer, Windows, hardware, gaming, performance, latency, networking and diagnostics. Use the supplied measurements, distinguish facts from hypotheses, never promise FPS or ping improvements, and recommend safe reversible actions first. Briefly refuse unrelated topics. Answer in English.";

        // The request body has the shape generateContent expects: a system instruction plus one
        // user turn.
        var payload = new
        {
            systemInstruction = new { parts = new[] { new { text = instruction } } },
            contents = new[]
            {
                new
                {
                    // The telemetry travels as serialized JSON text inside the prompt, not as
                    // structured fields.
                    role = "user",
                    parts = new[] { new { text = $"Question: {question}\nCurrent DALNELIO telemetry: {JsonSerializer.Serialize(context, PromptJson)}" } }
                }
            }
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, "https://generativelanguage.googleapis.com/v1beta/models/gemini-3.5-flash:generateContent")
        { Content = JsonContent.Create(payload) };
        // The key is sent as a header, so it never appears in the request URI.
        message.Headers.Add("x-goog-api-key", developmentApiKey);
        using var geminiResponse = await Client.SendAsync(message, cancellationToken);
        geminiResponse.EnsureSuccessStatusCode();
        return await ReadGeminiAnswerAsync(geminiResponse, cancellationToken);
    }

    /// <summary>
    /// A response that is not labelled as JSON is returned as trimmed raw text. A JSON response
    /// yields the first string found under "answer", "text" or "response", in that order; for
    /// example {"text":" hi "} gives "hi". Malformed JSON throws a JsonException.
    /// </summary>
    private static async Task<string?> ReadAnswerAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true) return raw.Trim();
        using var document = JsonDocument.Parse(raw);
        foreach (string property in new[] { "answer", "text", "response" })
        {
            if (document.RootElement.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString()?.Trim();
        }
        return null;
    }

    /// <summary>
    /// Takes only the first candidate and joins the non-blank text of its parts with newlines. A
    /// reply with no candidates, content or parts gives null, but parts that hold no text give an
    /// empty string.
    /// </summary>
    private static async Task<string?> ReadGeminiAnswerAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        if (!document.RootElement.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0) return null;
        var first = candidates[0];
        if (!first.TryGetProperty("content", out var content) || !content.TryGetProperty("parts", out var parts)) return null;
        return string.Join("\n", parts.EnumerateArray()
            .Where(part => part.TryGetProperty("text", out _))
            .Select(part => part.GetProperty("text").GetString())
            .Where(text => !string.IsNullOrWhiteSpace(text))).Trim();
    }
}
