namespace BELVANOR.Contracts;

/// <summary>
/// Operations during update/patch process
/// </summary>
public enum UpdateOperation
{
    /// <summary>
    /// Completed and Failed are the only end states; the other members mark progress steps.
    /// </summary>
    CheckingForUpdates,
    DownloadingManifest,
    DownloadingFiles,
    DownloadingPatches,
    ApplyingPatches,
    VerifyingFiles,
    Completed,
    Failed
}
