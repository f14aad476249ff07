/*
 * Checks a file on disk against an expected SHA-256 digest, handing the hashing itself to
 * ManifestComparisonService. VerifyFileAsync returns false, with a logged warning, when the file
 * is missing or its digest differs, and true otherwise.
 */
using BELVANOR.Contracts.Services;
using BELVANOR.Launcher.Core.Services;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Verifies file integrity with SHA-256, using the same hashing as manifest comparison.
/// </summary>
public sealed class FileVerificationService : IFileVerificationService
{
    private readonly ILogger<FileVerificationService> _logger;

    public FileVerificationService(ILogger<FileVerificationService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default) =>
        ManifestComparisonService.CalculateSHA256Async(filePath, cancellationToken);

    /// <inheritdoc />
    public async Task<bool> VerifyFileAsync(string filePath, string expectedSha256, CancellationToken cancellationToken = default)
    {
        // A missing file is reported as a failed check rather than thrown, so callers only need to
        // test the result.
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("File to verify not found: {FilePath}", filePath);
            return false;
        }

        var actualSha256 = await ComputeSha256Async(filePath, cancellationToken);
        // Letter case is ignored, so hex digests that differ only in upper or lower case letters
        // still count as equal.
        var isValid = string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase);
        if (!isValid)
        {
            _logger.LogWarning("Hash mismatch for {FilePath}: expected {Expected}, got {Actual}", filePath, expectedSha256, actualSha256);
        }

        return isValid;
    }
}
