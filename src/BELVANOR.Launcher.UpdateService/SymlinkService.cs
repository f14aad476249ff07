/*
 * Links each mod folder under a channel's Modules directory into a shared modules directory as a
 * directory symbolic link. Whatever already stands under that name there is replaced. The links
 * are removed again by name prefix. CreateSymlinksAsync checks both directories and link
 * permission, lists the mod folder names with GetModDirectoriesAsync, and creates one link per
 * name. On Windows permission is tested by making a temporary link, while other platforms are
 * assumed able to link. The Task-returning methods do their file work synchronously.
 */
using System.Runtime.InteropServices;
using BELVANOR.Launcher.Core.Services;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Service for managing symlinks from the channel-specific storage to the top-level Modules directory.
/// </summary>
public sealed class SymlinkService : ISymlinkService
{
    private readonly ILogger<SymlinkService> _logger;

    public SymlinkService(ILogger<SymlinkService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns false when a directory is missing, when the channel has no Modules folder or no mod
    /// folders, or when a link cannot be created; missing link permission and any other exception
    /// are logged and thrown.
    /// </summary>
    public async Task<bool> CreateSymlinksAsync(string channelPath, string modulesPath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!Directory.Exists(channelPath))
            {
                _logger.LogError("Channel path does not exist: {ChannelPath}", channelPath);
                return false;
            }

            if (!Directory.Exists(modulesPath))
            {
                _logger.LogError("Modules path does not exist: {ModulesPath}", modulesPath);
                return false;
            }

            // Check if we can create symlinks
            if (!CanCreateSymlinks())
            {
                _logger.LogError("Cannot create symlinks - elevated permissions required");
                // The outer catch logs this exception a second time and rethrows it, so callers
                // see it rather than false.
                throw new UnauthorizedAccessException("Creating symlinks requires elevated permissions. Please run the launcher as administrator or enable Developer Mode in Windows Settings.");
            }

            // Get the Modules subdirectory in channel path
            var channelModulesPath = Path.Combine(channelPath, "Modules");
            if (!Directory.Exists(channelModulesPath))
            {
                _logger.LogWarning("No Modules directory found in {ChannelPath}", channelPath);
                return false;
            }

            // Get all mod directories in the channel
            var modDirectories = await GetModDirectoriesAsync(channelModulesPath);
            if (modDirectories.Count == 0)
            {
                _logger.LogWarning("No mod directories found in {ChannelModulesPath}", channelModulesPath);
                return false;
            }

            _logger.LogInformation("Creating symlinks for {Count} mods from {ChannelModulesPath} to {ModulesPath}",
                modDirectories.Count, channelModulesPath, modulesPath);

            // Create symlinks for each mod directory
            foreach (var modDir in modDirectories)
            {
                // Each bare folder name is joined onto both roots, so a folder X becomes the link
                // <modules>/X pointing at <channel>/Modules/X.
                var sourcePath = Path.Combine(channelModulesPath, modDir);
                var targetPath = Path.Combine(modulesPath, modDir);

                // Remove existing symlink or directory if it exists
                if (Directory.Exists(targetPath) || File.Exists(targetPath))
                {
                    // A non-recursive delete of a link removes only the link, leaving the folder
                    // it points to intact; any reparse point counts as a link here.
                    if (IsSymbolicLink(targetPath))
                    {
                        _logger.LogDebug("Removing existing symlink: {TargetPath}", targetPath);
                        Directory.Delete(targetPath);
                    }
                    else
                    {
                        _logger.LogInformation("Replacing manual installation with symlink: {TargetPath}", targetPath);
                        // A real folder of the same name is deleted with all its contents before
                        // the link takes its place.
                        Directory.Delete(targetPath, recursive: true);
                    }
                }

                // Create the symlink
                _logger.LogDebug("Creating symlink: {TargetPath} -> {SourcePath}", targetPath, sourcePath);
                // The first failed link ends the method with false; links made for earlier names
                // stay in place.
                if (!CreateSymbolicLink(targetPath, sourcePath))
                {
                    _logger.LogError("Failed to create symlink for {ModDir}", modDir);
                    return false;
                }
            }

            _logger.LogInformation("Successfully created {Count} symlinks", modDirectories.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create symlinks");
            throw;
        }
    }

    /// <summary>
    /// Removes only directory links in the modules directory whose names start with a known prefix;
    /// real folders with those prefixes and links under other names are left alone. A missing
    /// directory counts as success, and any exception is logged and reported as false.
    /// </summary>
    public Task<bool> RemoveSymlinksAsync(string modulesPath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!Directory.Exists(modulesPath))
            {
                _logger.LogWarning("Modules path does not exist: {ModulesPath}", modulesPath);
                return Task.FromResult(true);
            }

            _logger.LogInformation("Removing BELVANOR symlinks from {ModulesPath}", modulesPath);

            var removedCount = 0;

            // Look only at directories starting with a known mod prefix
            foreach (var prefix in KnownModPrefixes)
            {
                // The search pattern is the prefix followed by *, so the prefix LOTR matches a
                // folder named LOTR_Core as well as one named LOTR.
                foreach (var dir in Directory.GetDirectories(modulesPath, prefix + "*"))
                {
                    if (IsSymbolicLink(dir))
                    {
                        _logger.LogDebug("Removing symlink: {Dir}", dir);
                        Directory.Delete(dir);
                        removedCount++;
                    }
                }
            }

            _logger.LogInformation("Removed {Count} symlinks", removedCount);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove symlinks");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns true on any platform other than Windows without testing anything.
    /// </summary>
    public bool CanCreateSymlinks()
    {
        // Check if we're on Windows
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Check for elevated permissions or developer mode
            try
            {
                // On Windows the only reliable check is to try it: a throwaway link is created in
                // the temp folder and both entries are deleted afterwards, the target also when the
                // link cannot be made.
                var testLink = Path.Combine(Path.GetTempPath(), $"symlink_test_{Guid.NewGuid()}");
                var testTarget = Path.Combine(Path.GetTempPath(), $"symlink_target_{Guid.NewGuid()}");
                Directory.CreateDirectory(testTarget);

                try
                {
                    Directory.CreateSymbolicLink(testLink, testTarget);
                    Directory.Delete(testLink);
                }
                finally
                {
                    Directory.Delete(testTarget);
                }

                return true;
            }
            catch
            {
                // Any failure in the probe, including one from creating or deleting the temporary
                // folders, is reported as no permission.
                return false;
            }
        }

        // On Unix-like systems, symlinks are generally allowed
        return true;
    }

    public Task<List<string>> GetModDirectoriesAsync(string channelPath)
    {
        if (!Directory.Exists(channelPath))
        {
            return Task.FromResult(new List<string>());
        }

        // Path.GetFileName gives null only for null input, so the filter and Cast mainly narrow
        // the nullable type; names are sorted with the default culture-aware string comparison,
        // and a missing directory yields an empty list above.
        var modDirectories = Directory.GetDirectories(channelPath)
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrEmpty(name))
            .Cast<string>()
            .OrderBy(name => name)
            .ToList();

        return Task.FromResult(modDirectories);
    }

    /// <summary>
    /// Failures are logged and turned into false instead of thrown, so CreateSymlinksAsync ends
    /// with a result instead of an exception.
    /// </summary>
    private bool CreateSymbolicLink(string linkPath, string targetPath)
    {
        try
        {
            Directory.CreateSymbolicLink(linkPath, targetPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create symbolic link: {LinkPath} -> {TargetPath}", linkPath, targetPath);
            return false;
        }
    }

    private bool IsSymbolicLink(string path)
    {
        try
        {
            var dirInfo = new DirectoryInfo(path);
            // Any reparse point, such as a Windows junction, counts as a link; if the attributes
            // cannot be read, the path is treated as not a link.
            return dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// List of known mod directory prefixes whose symlinks are removed.
    /// </summary>
    private static readonly string[] KnownModPrefixes = { "BELVANOR", "Alliance", "LOTR" };
}
