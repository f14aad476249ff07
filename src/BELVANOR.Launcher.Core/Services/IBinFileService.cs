namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Service for managing official mod .bin files.
/// Handles copying and removing .bin files from mod release packages.
/// </summary>
public interface IBinFileService
{
    /// <summary>
    /// Copies .bin files from a mod release package to the game directory.
    /// </summary>
    /// <param name="channelPath">Path to channel storage (e.g., C:\Channels\Public\latest)</param>
    /// <param name="gamePath">Path to the game installation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if .bin files were found and copied successfully</returns>
    Task<bool> CopyBinFilesAsync(string channelPath, string gamePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes .bin files from the game directory.
    /// </summary>
    /// <param name="gamePath">Path to the game installation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if .bin files were removed or restored</returns>
    Task<bool> RemoveBinFilesAsync(string gamePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a release package contains .bin files.
    /// </summary>
    /// <param name="channelPath">Path to channel storage</param>
    /// <returns>True if .bin files exist in the release package</returns>
    Task<bool> HasBinFilesAsync(string channelPath);
}
