namespace BELVANOR.Contracts.Services.Sync;

/// <summary>
/// Operation being performed during folder sync
/// </summary>
public enum SyncOperation
{
    /// <summary>
    /// Completed and Failed end a sync; the other members name the step underway.
    /// </summary>
    Initializing,
    ScanningLocal,
    ComparingManifests,
    CreatingDirectories,
    TransferringFiles,
    VerifyingFiles,
    DeletingObsoleteFiles,
    Completed,
    Failed
}
