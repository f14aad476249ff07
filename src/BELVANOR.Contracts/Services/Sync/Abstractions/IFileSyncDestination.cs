namespace BELVANOR.Contracts.Services.Sync.Abstractions;

/// <summary>
/// Abstracts the destination side of a file synchronisation operation so that
/// the sync engine can compare and write sets of files without knowing whether
/// the destination is a local folder, a network share, or any other storage medium.
/// </summary>
public interface IFileSyncDestination
{
    /// <summary>
    /// Returns the full filesystem path for the given relative file path.
    /// Used by the orchestration layer to compare existing files.
    /// Returns null if the destination is not a local filesystem path.
    /// </summary>
    string? GetFullPath(string relativePath) => null;

    /// <summary>
    /// Writes <paramref name="content"/> to the destination location identified by
    /// <paramref name="relativePath"/> (forward-slash separated, relative to game root).
    /// <para>
    /// The destination is responsible for creating any required sub-directories.
    /// </para>
    /// <para>
    /// The <paramref name="content"/> stream must be readable from position 0 and will
    /// be fully consumed by this call. The caller is responsible for seeking back and
    /// disposing the stream after the call returns.
    /// </para>
    /// 
    /// <para><b>Cancellation behavior (required for all implementations):</b></para>
    /// <para>
    /// If cancellationToken is cancelled during stream copy or flush, the operation
    /// MUST throw OperationCanceledException and MUST clean up any partial artifact
    /// (temp file or partial destination file) before returning or losing control.
    /// Partial files left on disk violate the contract and will cause correctness issues
    /// in downstream verification and user confusion.
    /// </para>
    /// 
    /// <para><b>Progress reporting and throttling:</b></para>
    /// <para>
    /// Call progress?.Report(new FileTransferProgress{...}) only for meaningful milestones:
    /// • Initial transfer start (0%)
    /// • Periodic chunks (e.g., every 50MB or each buffer cycle)
    /// • Final transfer completion (100%)
    /// Do NOT flood UI thread with >10,000 progress reports/sec on fast local I/O paths.
    /// Consider throttling progress to ≤100 reports/sec if transferring many small files.
    /// </para>
    /// 
    /// <para><b>Memory model:</b></para>
    /// <para>
    /// This method operates on streaming I/O and is designed to work on arbitrarily large
    /// files without buffering entire content in memory before writing. Implementations
    /// should use bounded-memory techniques (e.g., CopyToAsync with a buffer, not in-memory caching)
    /// to ensure O(1) memory usage regardless of file size.
    /// </para>
    /// </summary>
    /// <param name="relativePath">File path using forward slashes, relative to game root.</param>
    /// <param name="content">Readable stream of file bytes.</param>
    /// <param name="progress">Optional per-transfer byte-level progress reporter (throttled).</param>
    /// <param name="cancellationToken">Cancellation token for the transfer operation.</param>
    Task WriteFileAsync(
        string relativePath,
        Stream content,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ensures the destination directory structure exists for the given directory path,
    /// without transferring any file content.
    /// </summary>
    Task EnsureDirectoryAsync(
        string relativePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the file at the given relative path from the destination.
    /// Only called when <see cref="SyncOptions.DeleteObsoleteFiles"/> is true.
    /// </summary>
    Task DeleteFileAsync(
        string relativePath,
        CancellationToken cancellationToken = default);
}
