/*
 * Checks for and installs new versions. The manifest address is DALNELIO_UPDATE_MANIFEST when set,
 * as the assistant's is DALNELIO_ASSISTANT_ENDPOINT, and otherwise the manifest on the project's
 * hosted site, built from the project ID in the Firebase public config. CheckAsync returns the
 * manifest only when it names a version newer than the running build. DownloadAndRestartAsync
 * downloads the installer to the temp folder with progress, checks its SHA-256 against the
 * manifest, deletes a file that differs and refuses it, and otherwise starts the installer; the
 * caller then shuts the program down.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanveZa.BridaLio.Services;

public sealed class UpdateService
{
    /// <summary>
    /// Shared by every instance; the long timeout leaves room for the installer download.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string? manifestAddress;

    public UpdateService()
    {
        string? configuredAddress = Environment.GetEnvironmentVariable("DALNELIO_UPDATE_MANIFEST");
        FirebasePublicConfig? publicConfig = FirebaseConfigService.TryLoad(out _);
        manifestAddress = !string.IsNullOrWhiteSpace(configuredAddress)
            ? configuredAddress
            : publicConfig is null ? null : $"https://{publicConfig.ProjectId}.web.app/updates/manifest.json";
    }

    /// <summary>
    /// The version of the running build, from the program's assembly.
    /// </summary>
    public static Version CurrentVersion => Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>
    /// The manifest when its version is newer than the running build; null when it is not or
    /// cannot be parsed. Without a manifest address, or when the manifest cannot be fetched, it
    /// throws.
    /// </summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(manifestAddress, UriKind.Absolute, out Uri? address))
        {
            throw new InvalidOperationException("No update address is configured.");
        }
        UpdateManifest? manifest = await Client.GetFromJsonAsync<UpdateManifest>(address, JsonOptions, cancellationToken);
        return manifest != null && Version.TryParse(manifest.Version, out Version? offered) && Normalize(offered) > CurrentVersion
            ? manifest
            : null;
    }

    /// <summary>
    /// Reports progress from 0 to 100 while the file arrives, when the server gives its length.
    /// </summary>
    public async Task DownloadAndRestartAsync(UpdateManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out Uri? address))
        {
            throw new InvalidOperationException("The update has no download address.");
        }
        string name = Path.GetFileName(address.LocalPath);
        if (string.IsNullOrWhiteSpace(name)) name = $"DALNELIO-Setup-{manifest.Version}.exe";
        string folder = Path.Combine(Path.GetTempPath(), "DALNELIO-Update");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);

        string actualHash;
        using (HttpResponseMessage response = await Client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using FileStream target = File.Create(path);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
                received += read;
                if (total > 0) progress?.Report(received * 100d / total.Value);
            }
            actualHash = Convert.ToHexString(hash.GetHashAndReset());
        }

        if (!string.Equals(actualHash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException("The downloaded file does not match its published SHA-256 and was discarded.");
        }
        progress?.Report(100);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Missing parts count as 0, so 1.0.2 and 1.0.2.0 are the same version.
    /// </summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
