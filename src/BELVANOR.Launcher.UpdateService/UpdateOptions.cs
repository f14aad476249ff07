namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Configuration options for the update service.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>
    /// Maximum number of concurrent download operations.
    /// </summary>
    public int MaxConcurrentDownloads { get; set; } = 4;

    /// <summary>
    /// Buffer size for file download operations in bytes.
    /// </summary>
    public int DownloadBufferSize { get; set; } = 81920;

    /// <summary>
    /// Whether to verify file hashes immediately after download.
    /// </summary>
    public bool VerifyImmediately { get; set; } = true;
}
