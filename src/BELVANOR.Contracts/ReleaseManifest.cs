namespace BELVANOR.Contracts;

/// <summary>
/// Complete game release manifest containing all files and metadata.
/// </summary>
/// <param name="Version">Release version identifier</param>
/// <param name="Channel">Distribution channel (public/patreon)</param>
/// <param name="ReleaseDate">Release timestamp</param>
/// <param name="MinLauncherVersion">Minimum launcher version required</param>
/// <param name="Files">Complete file manifest with hashes and delta patches</param>
/// <param name="ReleaseNotes">Optional release notes for users</param>
public sealed record ReleaseManifest
{
    /// <summary>Release version identifier</summary>
    public required string Version { get; init; }
    
    /// <summary>Distribution channel (public/patreon)</summary>
    public required string Channel { get; init; }
    
    /// <summary>Release timestamp</summary>
    public required DateTimeOffset ReleaseDate { get; init; }
    
    /// <summary>Minimum launcher version required</summary>
    public required string MinLauncherVersion { get; init; }
    
    /// <summary>Complete file manifest with cryptographic hashes</summary>
    public required IReadOnlyList<FileManifest> Files { get; init; }
    
    /// <summary>Optional release notes for end users</summary>
    public string? ReleaseNotes { get; init; }
    
    /// <summary>Total size of all files in bytes.</summary>
    public long TotalSize => Files.Sum(f => f.Size);
}
