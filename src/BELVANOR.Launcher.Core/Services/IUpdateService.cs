using BELVANOR.Contracts;

namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Interface for update management services.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Checks for available updates for the specified channel.
    /// </summary>
    /// <param name="channel">The update channel to check.</param>
    /// <param name="currentVersion">The currently installed version, or null if not installed.</param>
    /// <param name="localInstallPath">If set, the currently active channel's install path.</param>
    /// <param name="cancellationToken">Cancellation token for the request.</param>
    /// <returns>The update information if available, or null if up to date.</returns>
    Task<ReleaseManifest?> CheckForUpdatesAsync(UpdateChannel channel, string? currentVersion, string? localInstallPath = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the specified update by downloading and installing all files.
    /// </summary>
    /// <param name="manifest">The manifest containing the files to install.</param>
    /// <param name="installPath">The target installation path.</param>
    /// <param name="progress">Progress reporting for the download/install process.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>True if the update was successful, false otherwise.</returns>
    Task<bool> ApplyUpdateAsync(ReleaseManifest manifest, string installPath, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies the integrity of the installed files.
    /// </summary>
    /// <param name="manifest">The manifest to verify against.</param>
    /// <param name="installPath">The installation path to verify.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>True if all files are valid, false if any issues are found.</returns>
    Task<bool> VerifyInstallationAsync(ReleaseManifest manifest, string installPath, CancellationToken cancellationToken = default);
}
