namespace BELVANOR.Contracts;

/// <summary>
/// File entry in the release manifest with size, hash, and optional delta patch.
/// </summary>
/// <param name="Path">Relative path from game root (forward slashes)</param>
/// <param name="Size">File size in bytes</param>
/// <param name="Sha256">SHA-256 hash of file contents (lowercase hex)</param>
/// <param name="Delta">Optional delta patch for incremental updates</param>
public sealed record FileManifest
{
    /// <summary>Relative path from game root (forward slashes)</summary>
    public required string Path { get; init; }
    
    /// <summary>File size in bytes</summary>
    public required long Size { get; init; }
    
    /// <summary>SHA-256 hash of file contents (lowercase hex)</summary>
    public required string Sha256 { get; init; }
    
    /// <summary>Optional delta patch for incremental updates</summary>
    public DeltaPatch? Delta { get; init; }
}
