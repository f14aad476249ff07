namespace BELVANOR.Contracts;

/// <summary>
/// Delta patch information for incremental updates.
/// Server generates these by comparing old vs new file versions.
/// </summary>
/// <param name="FromVersion">Source version this patch applies to</param>
/// <param name="Url">vcdiff patch download URL</param>
/// <param name="Size">Patch size in bytes</param>
/// <param name="Sha256">SHA-256 of the patch file</param>
public sealed record DeltaPatch
{
    /// <summary>Source version this patch applies to</summary>
    public required string FromVersion { get; init; }
    
    /// <summary>vcdiff patch download URL</summary>
    public required string Url { get; init; }
    
    /// <summary>Patch size in bytes</summary>
    public required long Size { get; init; }
    
    /// <summary>SHA-256 hash of the patch file</summary>
    public required string Sha256 { get; init; }
}
