using System.Collections.Concurrent;
using BELVANOR.Contracts.Services.Sync;
using BELVANOR.Contracts.Services.Sync.Abstractions;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService.Providers;

/// <summary>
/// File system destination for local file system writes.
/// </summary>
public class FileSystemSyncDestination : IFileSyncDestination
{
    /// <summary>
    /// Caches full paths of directories already created, so parallel writes skip repeated
    /// CreateDirectory calls. It can be written concurrently.
    /// </summary>
    private readonly string _basePath;
    private readonly int _bufferSize;
    private readonly ILogger<FileSystemSyncDestination> _logger;
    private readonly FileUnblockService? _unblockService;
    private readonly ConcurrentDictionary<string, bool> _createdDirectories = new();

    public FileSystemSyncDestination(
        string basePath,
        int bufferSize,
        ILogger<FileSystemSyncDestination> logger,
        FileUnblockService? unblockService = null)
    {
        _basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
        _bufferSize = bufferSize;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _unblockService = unblockService;

        // Ensure base directory exists
        Directory.CreateDirectory(_basePath);
    }

    /// <summary>
    /// Writes a file to the local file system.
    /// </summary>
    public async Task WriteFileAsync(
        string relativePath,
        Stream content,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var fullPath = ResolvePath(relativePath);

        // Ensure parent directory exists
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
        {
            // The parent is passed back as a relative path because EnsureDirectoryAsync resolves
            // and checks it again.
            await EnsureDirectoryAsync(Path.GetRelativePath(_basePath, directory), cancellationToken);
        }

        _logger.LogDebug("Writing file to {Path}", relativePath);

        try
        {
            // File.Create truncates an existing file, so a failed or cancelled copy leaves a
            // partial file in place; the exception is rethrown to the orchestrator.
            await using var fileStream = File.Create(fullPath);

            // Progress needs Length, which only seekable streams have; HTTP response streams
            // usually are not, so those use the plain CopyToAsync path.
            if (progress is not null && content.CanSeek)
            {
                // Manual copy with progress reporting
                var totalBytes = content.Length;
                var buffer = new byte[_bufferSize];
                int bytesRead;
                long totalRead = 0;

                while ((bytesRead = await content.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalRead += bytesRead;

                    progress.Report(new FileTransferProgress
                    {
                        FilePath = relativePath,
                        BytesTransferred = totalRead,
                        TotalBytes = totalBytes
                    });
                }
            }
            else
            {
                // Simple copy if no progress needed
                await content.CopyToAsync(fileStream, _bufferSize, cancellationToken);
            }

            _logger.LogDebug("Successfully wrote {Path}", relativePath);

            // Unblock .dll and .exe files to avoid Windows Mark-of-the-Web security issues
            if (_unblockService is not null && ShouldUnblockFile(relativePath))
            {
                // Runs only after the copy finishes and the stream is still open for disposal; a
                // failed write never gets here.
                _unblockService.UnblockFile(fullPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write file {Path}", relativePath);
            throw;
        }
    }

    /// <summary>
    /// Checks if a file should be unblocked (executable files and libraries).
    /// </summary>
    private static bool ShouldUnblockFile(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a relative path against the base folder and ensures it stays inside it.
    /// </summary>
    private string ResolvePath(string relativePath)
    {
        // Both sides are compared without a trailing separator. Appending a separator to the base
        // stops a sibling such as "C:\GameX" from matching a base of "C:\Game".
        var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_basePath));
        var fullPath = Path.GetFullPath(Path.Combine(baseFull, relativePath));
        var trimmed = Path.TrimEndingDirectorySeparator(fullPath);

        // The path may equal the base itself, which happens when a file sits at the root and its
        // parent directory resolves back to the base.
        if (!string.Equals(trimmed, baseFull, StringComparison.OrdinalIgnoreCase) &&
            !fullPath.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Path '{relativePath}' resolves outside the destination folder.");
        }

        return fullPath;
    }

    /// <summary>
    /// Ensures a directory exists in the file system.
    /// </summary>
    public Task EnsureDirectoryAsync(
        string relativePath,
        CancellationToken cancellationToken = default)
    {
        var fullPath = ResolvePath(relativePath);

        // Check cache first
        if (_createdDirectories.TryGetValue(fullPath, out _))
        {
            return Task.CompletedTask;
        }

        try
        {
            Directory.CreateDirectory(fullPath);
            // The directory is cached only after CreateDirectory succeeds, so a failed attempt is
            // tried again on the next call.
            _createdDirectories.TryAdd(fullPath, true);
            // Don't log every directory creation - too verbose
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create directory {Path}", relativePath);
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes a file from the local file system.
    /// </summary>
    public Task DeleteFileAsync(
        string relativePath,
        CancellationToken cancellationToken = default)
    {
        var fullPath = ResolvePath(relativePath);

        // A missing file is logged and treated as done, so repeated deletes do not fail.
        if (!File.Exists(fullPath))
        {
            _logger.LogWarning("Cannot delete {Path}: file not found", relativePath);
            return Task.CompletedTask;
        }

        try
        {
            File.Delete(fullPath);
            _logger.LogDebug("Deleted file {Path}", relativePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete file {Path}", relativePath);
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets the full path for a relative path (useful for logging).
    /// </summary>
    public string GetFullPath(string relativePath)
    {
        // Unlike ResolvePath, this neither normalizes nor checks the path, so ".." segments are
        // returned as they stand.
        return Path.Combine(_basePath, relativePath);
    }
}
