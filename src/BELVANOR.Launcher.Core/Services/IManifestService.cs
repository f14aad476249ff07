using BELVANOR.Contracts;

namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Interface for manifest retrieval and parsing services.
/// </summary>
public interface IManifestService
{
    /// <summary>
    /// Fetches the current latest release manifest for the specified channel from the API.
    /// </summary>
    /// <param name="channel">The update channel to fetch from.</param>
    /// <param name="cancellationToken">Cancellation token for the request.</param>
    /// <returns>The parsed release manifest from the API.</returns>
    Task<ReleaseManifest> GetLatestManifestAsync(UpdateChannel channel, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches a specific release manifest by version string from the API.
    /// </summary>
    /// <param name="channel">The update channel to look up.</param>
    /// <param name="version">The release version to fetch.</param>
    /// <param name="cancellationToken">Cancellation token for the request.</param>
    /// <returns>The release manifest at the specified version.</returns>
    Task<ReleaseManifest> GetManifestAsync(UpdateChannel channel, string version, CancellationToken cancellationToken = default);
}
