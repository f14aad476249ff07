namespace BELVANOR.Contracts.Services.Sync;

/// <summary>
/// Reports byte-level progress during a single file transfer operation.
/// Used internally by sync engine to provide fine-grained progress updates.
/// </summary>
public sealed class FileTransferProgress
{
    /// <summary>Relative path of the file being transferred.</summary>
    public required string FilePath { get; init; }

    /// <summary>Bytes transferred so far for this file.</summary>
    public required long BytesTransferred { get; init; }

    /// <summary>Total bytes to transfer for this file.</summary>
    public required long TotalBytes { get; init; }

    /// <summary>
    /// Percentage complete (0-100) for this file transfer.
    /// Returns 0 if TotalBytes is 0 to avoid division by zero.
    /// </summary>
    public double Percentage => TotalBytes <= 0 
        ? 0 
        : (BytesTransferred * 100.0 / TotalBytes);
}
