namespace BELVANOR.Contracts.Services.Sync;

/// <summary>
/// Reports progress during a full file synchronisation operation.
/// Emitted at configurable intervals by the sync engine.
/// </summary>
public sealed class SyncProgress
{
    /// <summary>Current operation being reported.</summary>
    public required SyncOperation Operation { get; init; }

    /// <summary>Human-readable status message describing current activity.</summary>
    public required string StatusMessage { get; init; }

    /// <summary>Number of files processed so far in this operation.</summary>
    public int FilesProcessed { get; init; }

    /// <summary>Total number of files to process in this operation.</summary>
    public int TotalFiles { get; init; }

    /// <summary>Bytes processed so far in this operation.</summary>
    public long BytesProcessed { get; init; }

    /// <summary>Total bytes to process in this operation.</summary>
    public long TotalBytes { get; init; }

    /// <summary>Current file being processed (relative path).</summary>
    public string? CurrentFile { get; init; }

    /// <summary>
    /// Percentage complete (0-100) for this operation.
    /// Returns 0 if TotalFiles is 0 to avoid division by zero.
    /// </summary>
    public double Percentage => TotalFiles <= 0 
        ? 0 
        : (FilesProcessed * 100.0 / TotalFiles);

    /// <summary>
    /// Transfer speed in bytes per second.
    /// Null if not applicable for this operation or timing is indeterminate.
    /// </summary>
    public double? BytesPerSecond { get; init; }

    /// <summary>
    /// Estimated seconds remaining to complete this operation.
    /// Null if not applicable or timing is indeterminate.
    /// Based on current transfer rate and remaining bytes.
    /// </summary>
    public double? EstimatedSecondsRemaining { get; init; }
}
