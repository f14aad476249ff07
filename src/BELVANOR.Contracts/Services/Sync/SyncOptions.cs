namespace BELVANOR.Contracts.Services.Sync;

/// <summary>
/// Configuration options controlling file synchronisation behaviour.
/// </summary>
public sealed class SyncOptions
{
    /// <summary>
    /// When true, deletes destination files that are absent from the source.
    /// Useful for clean-mirror modes (e.g. development deployment).
    /// Default: false (safe mode).
    /// </summary>
    public bool DeleteObsoleteFiles { get; init; } = false;

    /// <summary>
    /// Skips the pre-creation of all destination directories before transferring files.
    /// Slightly slower for the first write but sometimes useful in mixed-device scenarios.
    /// </summary>
    public bool SkipDirectoryPreCreation { get; init; } = false;

    /// <summary>
    /// Maximum degree of parallelism for file transfers.
    /// Default: Environment.ProcessorCount (optimal for modern hardware).
    /// Set to 1 for sequential or lower for rate limiting.
    /// </summary>
    public int MaxConcurrency { get; init; } = Environment.ProcessorCount;

    /// <summary>
    /// When true, verifies SHA-256 hash immediately after each file is written.
    /// Adds minimal overhead but catches corruption early.
    /// Recommended for release deployments, optional for development.
    /// Default: true (verify-on-copy strategy for integrity).
    /// </summary>
    public bool VerifyImmediately { get; init; } = true;

    /// <summary>
    /// Buffer size in bytes for file I/O operations.
    /// Larger buffers improve throughput for large files.
    /// Default: 1 MB (optimal for fast SSDs).
    /// </summary>
    public int BufferSize { get; init; } = 1024 * 1024;

    /// <summary>
    /// Maximum transfer rate in bytes per second (throttling).
    /// Useful for rate-limiting to prevent network saturation.
    /// Default: 0 (unlimited).
    /// </summary>
    public long MaxBytesPerSecond { get; init; } = 0;

    /// <summary>
    /// Progress reporting throttle interval in milliseconds.
    /// Prevents UI flooding during fast transfers.
    /// Default: 50ms (20 updates/sec for smooth progress bar).
    /// </summary>
    public int ProgressThrottleMs { get; init; } = 50;

    /// <summary>
    /// When true, processes files sorted by size (largest first).
    /// Can improve perceived performance (shows quick progress on storage-heavy assets).
    /// Default: true (largest files first).
    /// </summary>
    public bool SortBySize { get; init; } = true;
}
