/*
 * Checks for a newer release by fetching a JSON manifest over HTTP and comparing its version with
 * the running one. The constructor fixes the client, the manifest address and the current version.
 * CheckForUpdatesAsync reads the manifest into a private class and turns the outcome into an
 * UpdateCheckResult. Only an UpdateAvailable result carries links. Every failure along the way
 * becomes an Unavailable result that still reports the current version.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace ZalsaTia.Professional.Services;

public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string? LatestVersion,
    string CurrentVersion,
    Uri? DownloadPageUri,
    Uri? ReleaseNotesUri,
    bool IsMandatory);

/// <summary>
/// Compares the running version with the one named in a JSON manifest:
/// { "latestVersion", "downloadPageUrl", "releaseNotesUrl", "isMandatory" }.
/// </summary>
public sealed class UpdateService
{
    private static readonly Uri DefaultManifestUri = new("https://updates.example/zalsatia-professional/latest.json");
    /// <summary>
    /// The 20-second timeout ends a stalled request with a TaskCanceledException, which the check
    /// catches.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient _httpClient;
    private readonly Uri _manifestUri;
    private readonly Version _currentVersion;

    /// <summary>
    /// Nulls take the shared client, the product's manifest address and this assembly's version.
    /// </summary>
    public UpdateService(HttpClient? httpClient, Uri? manifestUri, Version? currentVersion)
    {
        _httpClient = httpClient ?? SharedHttpClient;
        _manifestUri = manifestUri ?? DefaultManifestUri;
        // A null assembly version falls back to 1.0.
        _currentVersion = currentVersion ?? Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);
    }

    /// <summary>
    /// Never throws: an unreachable server or a manifest without a usable version gives
    /// Unavailable. An available update carries both links, which UpdateAvailableWindow needs.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var current = _currentVersion.ToString();
        var unavailable = new UpdateCheckResult(UpdateCheckStatus.Unavailable, null, current, null, null, false);
        try
        {
            // With no options given, GetFromJsonAsync uses web defaults, so camelCase keys such as
            // latestVersion bind to these properties without regard to case.
            var manifest = await _httpClient.GetFromJsonAsync<UpdateManifest>(_manifestUri, cancellationToken).ConfigureAwait(false);
            if (manifest is null || !Version.TryParse(manifest.LatestVersion, out var latest))
            {
                return unavailable;
            }

            if (latest <= _currentVersion)
            {
                return new UpdateCheckResult(UpdateCheckStatus.UpToDate, manifest.LatestVersion, current, null, null, false);
            }

            // Both links must be absolute; a relative or missing one turns the check into
            // Unavailable, even when a newer version exists.
            if (!Uri.TryCreate(manifest.DownloadPageUrl, UriKind.Absolute, out var downloadPage) ||
                !Uri.TryCreate(manifest.ReleaseNotesUrl, UriKind.Absolute, out var releaseNotes))
            {
                return unavailable;
            }

            return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, manifest.LatestVersion, current, downloadPage, releaseNotes, manifest.IsMandatory);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        {
            // A cancelled token also ends here, so cancelling returns Unavailable instead of
            // throwing.
            return unavailable;
        }
    }

    private sealed class UpdateManifest
    {
        public string? LatestVersion { get; set; }
        public string? DownloadPageUrl { get; set; }
        public string? ReleaseNotesUrl { get; set; }
        /// <summary>
        /// An absent isMandatory key leaves this false.
        /// </summary>
        public bool IsMandatory { get; set; }
    }
}
