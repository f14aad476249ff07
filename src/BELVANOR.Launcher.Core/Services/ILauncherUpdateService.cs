namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Checks for and applies launcher self-updates.
/// </summary>
public interface ILauncherUpdateService
{
    /// <summary>
    /// Gets the current launcher version.
    /// </summary>
    string GetCurrentVersion();

    /// <summary>
    /// Checks if a newer launcher version is available.
    /// Returns the new version string if available, null if up to date.
    /// </summary>
    Task<string?> CheckForLauncherUpdateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads and applies a launcher update.
    /// </summary>
    Task ApplyLauncherUpdateAsync(string newVersion, CancellationToken cancellationToken = default);
}
