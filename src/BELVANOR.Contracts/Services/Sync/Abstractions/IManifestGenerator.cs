using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BELVANOR.Contracts;

namespace BELVANOR.Contracts.Services.Sync.Abstractions;

/// <summary>
/// Manifest generation service interface
/// </summary>
public interface IManifestGenerator
{
    /// <summary>
    /// Generates a manifest from local directory
    /// </summary>
    /// <param name="basePath">Base directory to scan</param>
    /// <param name="filePaths">File paths to include in manifest</param>
    /// <param name="version">Manifest version</param>
    /// <param name="channel">Update channel</param>
    /// <param name="progress">Progress reporter (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Generated manifest</returns>
    Task<ReleaseManifest> GenerateAsync(
        string basePath,
        IEnumerable<string> filePaths,
        string version,
        string channel,
        IProgress<ManifestScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
