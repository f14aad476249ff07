namespace BELVANOR.Contracts.Services.Sync;

/// <summary>
/// Summary of a completed file synchronisation operation.
/// </summary>
public sealed class SyncResult
{
    /// <summary>True if the operation succeeded without cancellation or fatal error.</summary>
    public required bool Success { get; init; }

    /// <summary>Number of files that were transferred (newly written or updated).</summary>
    public required int FilesTransferred { get; init; }

    /// <summary>Number of files that were skipped because they were already present at the destination with matching hash.</summary>
    public required int FilesSkipped { get; init; }

    /// <summary>Number of files deleted from the destination (only populated when DeleteObsoleteFiles=true).</summary>
    public int FilesDeleted { get; init; }

    /// <summary>Total bytes transferred across all successfully transferred files.</summary>
    public required long BytesTransferred { get; init; }

    /// <summary>Wall-clock duration of the operation.</summary>
    public required TimeSpan Elapsed { get; init; }

    /// <summary>Average transfer speed in bytes per second. 0 if Elapsed is 0 or nothing was transferred.</summary>
    public double AverageBytesPerSecond => Elapsed.TotalSeconds > 0 
        ? BytesTransferred / Elapsed.TotalSeconds 
        : 0;

    /// <summary>Human-readable error summary when Success is false. Null on success.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Collection of files that failed to transfer with their specific error messages.</summary>
    public IReadOnlyList<FileTransferFailure> Failures { get; init; } = Array.Empty<FileTransferFailure>();
}

/// <summary>
/// Details of a single file transfer failure.
/// </summary>
public sealed class FileTransferFailure
{
    /// <summary>Relative path of the file that failed to transfer.</summary>
    public required string FilePath { get; init; }

    /// <summary>Specific error message describing why the transfer failed.</summary>
    public required string ErrorMessage { get; init; }
}
