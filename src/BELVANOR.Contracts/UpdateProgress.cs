namespace BELVANOR.Contracts;

/// <summary>
/// Progress report for update operations.
/// Reported frequently during downloads/verification/copying.
/// </summary>
public sealed record UpdateProgress
{
    /// <summary>Current operation being performed.</summary>
    public required UpdateOperation Operation { get; init; }
    
    /// <summary>Current file being processed (relative path).</summary>
    public string? CurrentFile { get; init; }
    
    /// <summary>Number of files processed so far.</summary>
    public int FilesProcessed { get; init; }
    
    /// <summary>Total number of files to process.</summary>
    public int TotalFiles { get; init; }
    
    /// <summary>Bytes processed so far.</summary>
    public long BytesProcessed { get; init; }
    
    /// <summary>Total bytes to process.</summary>
    public long TotalBytes { get; init; }
    
    /// <summary>Overall percentage complete (0-100).</summary>
    public double PercentComplete => TotalBytes > 0 
        ? (double)BytesProcessed / TotalBytes * 100 
        : 0;
    
    /// <summary>Current transfer speed in bytes/second.</summary>
    public long BytesPerSecond { get; init; }
    
    /// <summary>Estimated time remaining, or null if unknown.</summary>
    public TimeSpan? EstimatedTimeRemaining { get; init; }
    
    /// <summary>Human-readable status message for UI display.</summary>
    public string? StatusMessage { get; init; }
}
