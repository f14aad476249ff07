namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Service for file integrity verification using SHA256 checksums.
/// </summary>
public interface IFileVerificationService
{
    /// <summary>
    /// Computes the SHA256 checksum of a file.
    /// </summary>
    /// <param name="filePath">Path to the file to verify.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>SHA256 hash as lowercase hex string (64 characters).</returns>
    Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies a file against an expected SHA256 checksum.
    /// </summary>
    /// <param name="filePath">Path to the file to verify.</param>
    /// <param name="expectedSha256">Expected SHA256 hash (lowercase hex).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if file matches checksum, false otherwise.</returns>
    Task<bool> VerifyFileAsync(string filePath, string expectedSha256, CancellationToken cancellationToken = default);
}
