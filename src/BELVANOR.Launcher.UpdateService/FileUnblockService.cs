using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Removes the Windows download mark (the <c>Zone.Identifier</c> alternate data stream) from files,
/// so downloaded libraries and executables are not blocked by Mark-of-the-Web checks.
/// Other systems do not mark downloads this way, so there it unblocks nothing.
/// </summary>
public sealed class FileUnblockService
{
    private const string ZoneIdentifierStream = ":Zone.Identifier";
    private readonly ILogger<FileUnblockService> _logger;

    public FileUnblockService(ILogger<FileUnblockService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Removes the download mark from one file.
    /// </summary>
    /// <param name="path">Full path of the file.</param>
    /// <returns>True if the file carried a mark and it was removed.</returns>
    public bool UnblockFile(string path)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        try
        {
            var markPath = path + ZoneIdentifierStream;
            if (!File.Exists(markPath))
                return false;

            File.Delete(markPath);
            _logger.LogDebug("Unblocked {Path}", path);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unblock {Path}", path);
            return false;
        }
    }

    /// <summary>
    /// Removes the download mark from every file in a directory.
    /// </summary>
    /// <param name="path">Directory to unblock.</param>
    /// <param name="recursive">Whether to include subdirectories.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The number of files that were unblocked.</returns>
    public Task<int> UnblockDirectoryAsync(string path, bool recursive, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows() || !Directory.Exists(path))
            return Task.FromResult(0);

        return Task.Run(() =>
        {
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var count = 0;
            foreach (var file in Directory.EnumerateFiles(path, "*", option))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (UnblockFile(file))
                    count++;
            }

            return count;
        }, cancellationToken);
    }
}
