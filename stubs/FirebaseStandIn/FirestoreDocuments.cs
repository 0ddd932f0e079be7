/*
 * Stand-in for the online services: the Firestore part. Documents under public_profiles and
 * friend_requests are kept in memory and really read, written and queried: GET of one document,
 * PATCH that replaces every field or, with updateMask.fieldPaths, only the named ones (creating the
 * document when missing), and runQuery with one EQUAL fieldFilter, or an AND of several, and a
 * limit, in document-name order. Licence data is never served: documents under licenses and
 * activation_codes are never found, writing them is refused, and every commit is refused, so no
 * licence can be granted here.
 */
using System.Text.Json.Nodes;

namespace FirebaseStandIn;

public sealed class FirestoreDocuments
{
    private static readonly string[] Stored = { "public_profiles", "friend_requests" };
    private static readonly string[] Licence = { "licenses", "activation_codes" };
    private readonly object gate = new();
    /// <summary>
    /// Keyed by the full document name, so enumeration gives Firestore's default name order.
    /// </summary>
    private readonly SortedDictionary<string, JsonObject> documents = new(StringComparer.Ordinal);

    /// <summary>
    /// databasePath is "projects/{id}/databases/(default)"; documentPath is "collection/id".
    /// </summary>
    public JsonObject Get(string databasePath, string documentPath)
    {
        string collection = CollectionOf(documentPath);
        if (!Stored.Contains(collection) && !Licence.Contains(collection)) throw Denied();
        lock (gate)
        {
            return documents.TryGetValue(NameOf(databasePath, documentPath), out var document)
                ? (JsonObject)document.DeepClone()
                : throw new StandInError(404, "NOT_FOUND", "No document to read.");
        }
    }

    /// <summary>
    /// Without a mask the body's fields replace the document's; with one, each named field is
    /// taken from the body, or removed when the body lacks it, and the others stay.
    /// </summary>
    public JsonObject Patch(string databasePath, string documentPath, JsonObject body, IReadOnlyList<string> updateMask)
    {
        if (!Stored.Contains(CollectionOf(documentPath))) throw Denied();
        var incoming = body["fields"] as JsonObject ?? new JsonObject();
        string name = NameOf(databasePath, documentPath);
        string now = Timestamp();
        lock (gate)
        {
            if (!documents.TryGetValue(name, out var document))
            {
                document = new JsonObject { ["name"] = name, ["fields"] = new JsonObject(), ["createTime"] = now };
                documents[name] = document;
            }
            var fields = (JsonObject)document["fields"]!;
            if (updateMask.Count == 0)
            {
                fields.Clear();
                foreach (var (key, value) in incoming) fields[key] = value?.DeepClone();
            }
            else
            {
                foreach (string path in updateMask)
                {
                    if (incoming[path] is { } value) fields[path] = value.DeepClone();
                    else fields.Remove(path);
                }
            }
            document["updateTime"] = now;
            return (JsonObject)document.DeepClone();
        }
    }

    /// <summary>
    /// Answers one structuredQuery: one collection, one fieldFilter with op EQUAL or a
    /// compositeFilter that ANDs such filters, and an optional limit. No match gives one entry with
    /// only readTime, as Firestore does.
    /// </summary>
    public JsonArray RunQuery(string databasePath, JsonObject body)
    {
        var query = body["structuredQuery"] as JsonObject ?? throw Invalid("structuredQuery is required.");
        string collection = (string?)query["from"]?[0]?["collectionId"] ?? throw Invalid("from.collectionId is required.");
        var where = query["where"] as JsonObject ?? throw Invalid("where is required.");
        var composite = where["compositeFilter"] as JsonObject;
        if (composite is not null && (string?)composite["op"] != "AND") throw Invalid("Only the AND composite is supported.");
        var filters = composite is null ? [where["fieldFilter"]] : composite["filters"]?.AsArray().Select(item => item?["fieldFilter"]).ToArray() ?? [];
        var conditions = filters.Select(filter =>
        {
            if (filter is not JsonObject || (string?)filter["op"] != "EQUAL") throw Invalid("Only EQUAL fieldFilters are supported.");
            string field = (string?)filter["field"]?["fieldPath"] ?? throw Invalid("field.fieldPath is required.");
            return (Field: field, Wanted: filter["value"] as JsonObject ?? throw Invalid("value is required."));
        }).ToArray();
        int limit = query["limit"] is JsonValue value ? (int)value : int.MaxValue;
        string readTime = Timestamp();
        var results = new JsonArray();
        if (!Stored.Contains(collection)) throw Denied();
        string prefix = $"{databasePath}/documents/{collection}/";
        lock (gate)
        {
            foreach (var (name, document) in documents)
            {
                if (results.Count >= limit) break;
                if (!name.StartsWith(prefix, StringComparison.Ordinal) || name.IndexOf('/', prefix.Length) >= 0) continue;
                if (conditions.All(condition => document["fields"]?[condition.Field] is JsonObject stored && SameValue(stored, condition.Wanted)))
                    results.Add(new JsonObject { ["document"] = document.DeepClone(), ["readTime"] = readTime });
            }
        }
        if (results.Count == 0) results.Add(new JsonObject { ["readTime"] = readTime });
        return results;
    }

    /// <summary>
    /// A commit is the only way the program writes licences and marks codes used; none passes.
    /// </summary>
    public static StandInError RefuseCommit() => Denied();

    /// <summary>
    /// Typed values are equal when they have the same type key and the same value, compared as
    /// text for strings and as JSON otherwise.
    /// </summary>
    private static bool SameValue(JsonObject stored, JsonObject wanted)
    {
        if (stored.Count != 1 || wanted.Count != 1) return false;
        var (storedType, storedValue) = stored.First();
        var (wantedType, wantedValue) = wanted.First();
        return storedType == wantedType && JsonNode.DeepEquals(storedValue, wantedValue);
    }

    private static string CollectionOf(string documentPath)
    {
        string[] parts = documentPath.Split('/');
        return parts.Length == 2 && parts[1].Length > 0 ? parts[0] : throw Invalid("Only top-level documents are stored.");
    }

    private static string NameOf(string databasePath, string documentPath) => $"{databasePath}/documents/{documentPath}";

    private static string Timestamp() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'");

    private static StandInError Denied() => new(403, "PERMISSION_DENIED", "Missing or insufficient permissions.");

    private static StandInError Invalid(string message) => new(400, "INVALID_ARGUMENT", message);
}
