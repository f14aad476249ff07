namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Manages symbolic links between a channel directory and the shared modules directory.
/// </summary>
public interface ISymlinkService
{
    /// <summary>
    /// Creates symlinks from all mod subfolders in <paramref name="channelPath"/>
    /// into <paramref name="modulesPath"/>.
    /// </summary>
    Task<bool> CreateSymlinksAsync(string channelPath, string modulesPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes all symlinks from <paramref name="modulesPath"/>.
    /// </summary>
    Task<bool> RemoveSymlinksAsync(string modulesPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns true if symlinks can be created with current privileges.
    /// </summary>
    bool CanCreateSymlinks();

    /// <summary>
    /// Returns the mod subfolder names in a channel directory.
    /// </summary>
    Task<List<string>> GetModDirectoriesAsync(string channelPath);
}
