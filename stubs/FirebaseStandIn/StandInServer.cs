/*
 * Stand-in for the online services: the HTTP side. One HttpListener on a loopback port answers,
 * under the paths a Debug build of the program builds when FIREBASE_AUTH_EMULATOR_HOST and
 * FIRESTORE_EMULATOR_HOST name this host:
 *   /identitytoolkit.googleapis.com/v1/accounts:{signUp|signInWithPassword|update|sendOobCode}
 *   /securetoken.googleapis.com/v1/token
 *   /v1/projects/{project}/databases/(default)/documents/{collection}/{id}   GET, PATCH
 *   /v1/projects/{project}/databases/(default)/documents:runQuery | :commit POST
 * and also /assistant (for DALNELIO_ASSISTANT_ENDPOINT), which answers from the question and
 * telemetry it receives, and /updates/manifest.json with the published file (for
 * DALNELIO_UPDATE_MANIFEST). Firestore and the assistant need an ID token this stand-in issued.
 * It runs in-process for tests and from Program as a small console program.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirebaseStandIn;

/// <summary>
/// Serves imitated auth, Firestore, assistant and update calls over one HttpListener on a loopback
/// address. When port is 0, a TcpListener is started and stopped first to find a free port. An
/// accept loop counts each request and hands it to its own task, which routes on path and method to
/// Accounts, Documents, the assistant answer or the published update. The published update sits
/// behind a lock because PublishUpdate may run on another thread. Each StandInError or JSON fault
/// becomes a JSON error body, shaped one way for Firestore under /v1/ and another for the auth API.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly object updateGate = new();
    private (string Version, string NotesEn, string NotesEs, string FileName, byte[] Content)? update;
    private int requestCount;

    public AuthAccounts Accounts { get; } = new();
    public FirestoreDocuments Documents { get; } = new();

    /// <summary>
    /// host:port, the value for FIREBASE_AUTH_EMULATOR_HOST and FIRESTORE_EMULATOR_HOST.
    /// </summary>
    public string Host { get; }

    /// <summary>
    /// The HTTP address ending in a slash, for the assistant endpoint and the update manifest.
    /// </summary>
    public string BaseAddress => $"http://{Host}/";

    /// <summary>
    /// How many requests arrived so far.
    /// </summary>
    public int RequestCount => Volatile.Read(ref requestCount);

    /// <summary>
    /// Starts listening on host (127.0.0.1 unless given) and the port, or a free one for 0.
    /// </summary>
    public StandInServer(int port = 0, string host = "127.0.0.1")
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Host = $"{host}:{port}";
        listener.Prefixes.Add(BaseAddress);
        listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>
    /// Serves the file as the installer of the given version; the manifest names its SHA-256.
    /// </summary>
    public void PublishUpdate(string version, string fileName, byte[] content, string notesEn = "", string notesEs = "")
    {
        lock (updateGate) update = (version, notesEn, notesEs, fileName, content);
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); }
        catch (ObjectDisposedException) { }
    }

    private async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            Interlocked.Increment(ref requestCount);
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url!.AbsolutePath;
        bool firestore = path.StartsWith("/v1/", StringComparison.Ordinal);
        try
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            if (path.StartsWith("/identitytoolkit.googleapis.com/v1/accounts:", StringComparison.Ordinal) && request.HttpMethod == "POST")
            {
                // Any non-blank key value passes here, whereas the real Google APIs also reject a
                // key they do not recognise.
                RequireKey(request);
                JsonObject json = ParseObject(body);
                JsonObject answer = path[(path.IndexOf(':') + 1)..] switch
                {
                    "signUp" => Accounts.SignUp(json),
                    "signInWithPassword" => Accounts.SignIn(json),
                    "update" => Accounts.Update(json),
                    "sendOobCode" => Accounts.SendOobCode(json),
                    _ => throw new StandInError(404, "NOT_FOUND")
                };
                await WriteJsonAsync(context.Response, 200, answer);
            }
            else if (path == "/securetoken.googleapis.com/v1/token" && request.HttpMethod == "POST")
            {
                RequireKey(request);
                var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('=', 2))
                    .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : string.Empty);
                await WriteJsonAsync(context.Response, 200, Accounts.Refresh(form));
            }
            else if (firestore)
            {
                RequireUser(request);
                await HandleFirestoreAsync(context, Uri.UnescapeDataString(path["/v1/".Length..]), body);
            }
            else if (path == "/assistant" && request.HttpMethod == "POST")
            {
                RequireUser(request);
                await WriteJsonAsync(context.Response, 200, new JsonObject { ["answer"] = Answer(ParseObject(body)) });
            }
            else if (path.StartsWith("/updates/", StringComparison.Ordinal) && request.HttpMethod == "GET")
            {
                await ServeUpdateAsync(context.Response, path["/updates/".Length..]);
            }
            else
            {
                throw new StandInError(404, "NOT_FOUND", "No such address on the stand-in.");
            }
        }
        catch (StandInError error)
        {
            await WriteErrorAsync(context.Response, error, firestore);
        }
        catch (JsonException)
        {
            await WriteErrorAsync(context.Response, new StandInError(400, "INVALID_ARGUMENT", "The body is not valid JSON."), firestore);
        }
        catch (Exception)
        {
            // Anything else fails the request, unless the client went away or the listener
            // stopped and nothing is left to answer.
            try { context.Response.StatusCode = 500; context.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// name is "projects/{project}/databases/(default)/documents..." without the leading /v1/.
    /// </summary>
    private async Task HandleFirestoreAsync(HttpListenerContext context, string name, string body)
    {
        const string marker = "/databases/(default)/documents";
        int at = name.IndexOf(marker, StringComparison.Ordinal);
        if (!name.StartsWith("projects/", StringComparison.Ordinal) || at < 0) throw new StandInError(404, "NOT_FOUND", "Unknown Firestore path.");
        string database = name[..(at + marker.Length - "/documents".Length)];
        string rest = name[(at + marker.Length)..];
        string method = context.Request.HttpMethod;
        if (rest == ":runQuery" && method == "POST")
        {
            await WriteJsonAsync(context.Response, 200, Documents.RunQuery(database, ParseObject(body)));
        }
        else if (rest == ":commit" && method == "POST")
        {
            // Commits are always refused here, whereas real Firestore applies the writes a commit
            // carries.
            throw FirestoreDocuments.RefuseCommit();
        }
        else if (rest.StartsWith('/') && method == "GET")
        {
            await WriteJsonAsync(context.Response, 200, Documents.Get(database, rest[1..]));
        }
        else if (rest.StartsWith('/') && method == "PATCH")
        {
            string[] mask = context.Request.QueryString.GetValues("updateMask.fieldPaths") ?? Array.Empty<string>();
            await WriteJsonAsync(context.Response, 200, Documents.Patch(database, rest[1..], ParseObject(body), mask));
        }
        else
        {
            // Other Firestore calls, such as DELETE or listing documents, get 400 here, although
            // the real service serves them.
            throw new StandInError(400, "INVALID_ARGUMENT", "This Firestore call is not served by the stand-in.");
        }
    }

    /// <summary>
    /// Builds the answer from what arrived: the question, the language and a few telemetry
    /// figures of the context.
    /// </summary>
    private static string Answer(JsonObject body)
    {
        string question = ((string?)body["question"])?.Trim() ?? string.Empty;
        if (question.Length == 0) throw new StandInError(400, "INVALID_ARGUMENT", "question is required.");
        JsonNode? context = body["context"];
        string cpu = (string?)context?["cpu"]?["name"] ?? "unknown CPU";
        double cpuLoad = (double?)context?["cpu"]?["load"] ?? 0;
        double memoryLoad = (double?)context?["memory"]?["load"] ?? 0;
        int processes = (int?)context?["processes"] ?? 0;
        return (string?)body["language"] == "es"
            ? $"Respuesta local de prueba a «{question}»: {cpu} al {cpuLoad:0}% de CPU, memoria al {memoryLoad:0}% y {processes} procesos."
            : $"Local stand-in answer to \"{question}\": {cpu} at {cpuLoad:0}% CPU, memory at {memoryLoad:0}% and {processes} processes.";
    }

    private async Task ServeUpdateAsync(HttpListenerResponse response, string name)
    {
        (string Version, string NotesEn, string NotesEs, string FileName, byte[] Content)? published;
        lock (updateGate) published = update;
        if (published is not { } item) throw new StandInError(404, "NOT_FOUND", "No update is published.");
        if (name == "manifest.json")
        {
            await WriteJsonAsync(response, 200, new JsonObject
            {
                ["version"] = item.Version,
                ["notesEs"] = item.NotesEs,
                ["notesEn"] = item.NotesEn,
                ["url"] = $"{BaseAddress}updates/{Uri.EscapeDataString(item.FileName)}",
                ["sha256"] = Convert.ToHexString(SHA256.HashData(item.Content))
            });
            return;
        }
        if (name != item.FileName) throw new StandInError(404, "NOT_FOUND", "No such update file.");
        response.StatusCode = 200;
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = item.Content.Length;
        await response.OutputStream.WriteAsync(item.Content);
        response.Close();
    }

    private static void RequireKey(HttpListenerRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.QueryString["key"])) throw new StandInError(400, "MISSING_API_KEY");
    }

    private void RequireUser(HttpListenerRequest request)
    {
        string? header = request.Headers["Authorization"];
        string? token = header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
        if (Accounts.UserFor(token) == null) throw new StandInError(401, "UNAUTHENTICATED", "Missing or invalid ID token.");
    }

    private static JsonObject ParseObject(string body) =>
        JsonNode.Parse(body) as JsonObject ?? throw new StandInError(400, "INVALID_ARGUMENT", "A JSON object is required.");

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, JsonNode json)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    /// <summary>
    /// Firestore puts the code in error.status; the auth API puts it in error.message.
    /// </summary>
    private static Task WriteErrorAsync(HttpListenerResponse response, StandInError error, bool firestore) =>
        WriteJsonAsync(response, error.Status, new JsonObject
        {
            ["error"] = firestore
                ? new JsonObject { ["code"] = error.Status, ["message"] = error.Message, ["status"] = error.Code }
                : new JsonObject { ["code"] = error.Status, ["message"] = error.Code }
        });
}
