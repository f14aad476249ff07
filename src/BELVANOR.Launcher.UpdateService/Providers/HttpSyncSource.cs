using System.Net;
using System.Net.Http.Json;
using BELVANOR.Contracts;
using BELVANOR.Contracts.Auth;
using BELVANOR.Contracts.Services.Sync.Abstractions;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService.Providers;

/// <summary>
/// HTTP-based file sync source for downloading from the backend API.
/// Uses signed URLs for non-public channels.
/// </summary>
public class HttpSyncSource(HttpClient httpClient, ILogger<HttpSyncSource> logger, UpdateChannel channel) : IFileSyncSource
{
    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    private readonly ILogger<HttpSyncSource> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly UpdateChannel _channel = channel;

    /// <summary>
    /// Reads a file from the HTTP API or a signed download URL.
    /// For non-public channels, uses a signed URL endpoint to get direct file access.
    /// For public channel, uses the regular files endpoint.
    /// </summary>
    public async Task<Stream> ReadFileAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        // Normalize path separators to forward slashes for URL construction
        var normalizedPath = relativePath.Replace('\\', '/');
        // The channel segment comes from the enum, while GetManifestAsync uses its string argument
        // as it is.
        var channelSegment = _channel.ToUrlSegment();

        // For non-public channels, get a signed URL and download directly
        if (_channel != UpdateChannel.Public)
        {
            _logger.LogDebug("Requesting signed URL for {File} on channel {Channel}", normalizedPath, _channel);

            try
            {
                // Request signed URL from backend
                var signedUrlEndpoint = $"api/releases/{channelSegment}/download-url?filePath={Uri.EscapeDataString(normalizedPath)}";
                // The backend returns a signed URL for one file; this is one extra request before
                // every download on a non-public channel.
                var response = await _httpClient.PostAsync(signedUrlEndpoint, null, cancellationToken);

                // 401 and 403 become UnauthorizedAccessException, which the catch below does not
                // intercept, so access errors reach the caller as a distinct type.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    _logger.LogError("Access denied to channel {Channel} for file {File}", _channel, normalizedPath);
                    throw new UnauthorizedAccessException($"Access denied to channel {_channel}");
                }

                response.EnsureSuccessStatusCode();

                var signedUrlResponse = await response.Content.ReadFromJsonAsync<SignedDownloadUrlResponse>(JsonOptions, cancellationToken);
                if (signedUrlResponse is null)
                {
                    throw new InvalidOperationException("Failed to get signed download URL");
                }

                _logger.LogDebug("Using signed URL for {File} (expires: {Expiry})", normalizedPath, signedUrlResponse.ExpiresAt);

                // Download directly using the signed URL
                var stream = await _httpClient.GetStreamAsync(signedUrlResponse.Url, cancellationToken);
                return stream;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Failed to get signed URL or download file {File} from channel {Channel}", normalizedPath, _channel);
                throw;
            }
        }

        // Public channel: use the regular files endpoint
        var url = $"api/releases/{channelSegment}/files/{normalizedPath}";
        _logger.LogDebug("Downloading file from {Url} (public channel)", url);

        try
        {
            var stream = await _httpClient.GetStreamAsync(url, cancellationToken);
            return stream;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to download file from {Url}", url);
            throw;
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Gets the manifest from the HTTP API.
    /// Note: This is rarely used - manifests are typically fetched via ManifestService.
    /// </summary>
    public async Task<ReleaseManifest?> GetManifestAsync(
        string channel,
        CancellationToken cancellationToken = default)
    {
        var url = $"api/releases/{channel}/manifest";
        _logger.LogInformation("Fetching manifest from {Url}", url);

        try
        {
            var response = await _httpClient.GetFromJsonAsync<ReleaseManifest>(
                url,
                JsonOptions,
                cancellationToken);

            if (response is null)
            {
                _logger.LogWarning("Manifest not found for channel {Channel}", channel);
                return null;
            }

            _logger.LogInformation("Loaded manifest: {Version}, {FileCount} files",
                response.Version, response.Files.Count);
            return response;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogWarning("Manifest not found for channel {Channel}", channel);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching manifest from {Url}", url);
            throw;
        }
    }
}
