/*
 * Fetches release manifests as JSON from an update server whose base URL comes from the settings
 * service. It can fetch either the newest manifest of a channel or the manifest of one version.
 * Both public methods read the URL on each call, build a path under manifests/<channel>/ and
 * deserialize the reply. Any failure becomes null unless the caller cancelled.
 */
using System.Net.Http.Json;
using BELVANOR.Contracts;
using BELVANOR.Launcher.Core.Services;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Service for fetching and caching release manifests.
/// </summary>
public sealed class ManifestService : IManifestService
{
    private readonly HttpClient _httpClient;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<ManifestService> _logger;

    public ManifestService(
        HttpClient httpClient,
        ISettingsService settingsService,
        ILogger<ManifestService> logger)
    {
        _httpClient = httpClient;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// The server URL is read through the settings service on every manifest request instead of
    /// being stored in this class.
    /// </summary>
    private async Task<string> GetUpdateServerUrlAsync()
    {
        var settings = await _settingsService.LoadAsync();
        return settings.UpdateServerUrl;
    }

    public async Task<ReleaseManifest?> GetLatestManifestAsync(UpdateChannel channel, CancellationToken cancellationToken = default)
    {
        try
        {
            var serverUrl = await GetUpdateServerUrlAsync();
            // The channel's enum name is lowercased and joined to the base URL with slashes, so a
            // base B and a value named Beta give B/manifests/beta/latest.json.
            var url = $"{serverUrl}/manifests/{channel.ToString().ToLowerInvariant()}/latest.json";
            _logger.LogDebug("Fetching latest manifest from {Url}", url);

            // GetFromJsonAsync throws for a non-success status code or malformed JSON, and yields
            // null when the body is the JSON literal null, which is why the version is logged
            // through ?..
            var manifest = await _httpClient.GetFromJsonAsync<ReleaseManifest>(url, cancellationToken);
            _logger.LogInformation("Fetched latest manifest for {Channel}: version {Version}", channel, manifest?.Version);
            return manifest;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Failures are logged and reported as null; once the token is cancelled the filter is
            // false and the exception reaches the caller instead.
            _logger.LogError(ex, "Failed to fetch latest manifest for {Channel}", channel);
            return null;
        }
    }

    public async Task<ReleaseManifest?> GetManifestAsync(UpdateChannel channel, string version, CancellationToken cancellationToken = default)
    {
        try
        {
            var serverUrl = await GetUpdateServerUrlAsync();
            // The version string goes into the path unchanged, so 1.2.0 gives
            // B/manifests/<channel>/1.2.0.json.
            var url = $"{serverUrl}/manifests/{channel.ToString().ToLowerInvariant()}/{version}.json";
            _logger.LogDebug("Fetching manifest from {Url}", url);

            var manifest = await _httpClient.GetFromJsonAsync<ReleaseManifest>(url, cancellationToken);
            _logger.LogInformation("Fetched manifest for {Channel} version {Version}", channel, version);
            return manifest;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Failed to fetch manifest for {Channel} version {Version}", channel, version);
            return null;
        }
    }
}
