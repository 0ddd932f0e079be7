/*
 * Loads the public Firebase Web settings from the embedded JSON resource or, if the assembly has
 * none, from the JSON file beside the executable. The result is kept only when the API key,
 * project ID and app ID are all non-blank. Every failure, including read and parse errors, gives a
 * null return with the reason in the out error text, not an exception.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// One-shot read of the public Firebase Web configuration. Stateless: no
/// in-memory cache, no logging, no retry — just open a stream and parse.
/// <para>
/// Two sources, in order:
/// 1. The embedded resource <c>LanveZa.BridaLio.firebase-app-config.json</c>.
/// 2. The loose file <c>firebase-app-config.json</c> next to the executable.
/// </para>
/// </summary>
public static class FirebaseConfigService
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase keys such as apiKey bind
    /// to ApiKey.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static FirebasePublicConfig? TryLoad(out string? error)
    {
        error = null;

        string looseCopyPath = Path.Combine(AppContext.BaseDirectory, "firebase-app-config.json");

        try
        {
            FirebasePublicConfig? config;
            using Stream? embedded = Assembly
                .GetExecutingAssembly()
                .GetManifestResourceStream("LanveZa.BridaLio.firebase-app-config.json");

            // The embedded copy always wins: the loose file is read only when no resource exists,
            // so it cannot override a bundled configuration.
            if (embedded != null)
            {
                using var text = new StreamReader(embedded);
                config = JsonSerializer.Deserialize<FirebasePublicConfig>(text.ReadToEnd(), JsonOptions);
            }
            else if (File.Exists(looseCopyPath))
            {
                config = JsonSerializer.Deserialize<FirebasePublicConfig>(File.ReadAllText(looseCopyPath), JsonOptions);
            }
            else
            {
                error = "No se encontró la configuración pública de DALNELIO.";
                return null;
            }

            if (config == null ||
                string.IsNullOrWhiteSpace(config.ApiKey) ||
                string.IsNullOrWhiteSpace(config.ProjectId) ||
                string.IsNullOrWhiteSpace(config.AppId))
            {
                error = "La configuración pública de Firebase está incompleta.";
                return null;
            }

            return config;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            error = "No se pudo leer la configuración de Firebase: " + ex.Message;
            return null;
        }
    }
}
