using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BELVANOR.Contracts;

namespace BELVANOR.Contracts.Services.Sync.Abstractions;

/// <summary>
/// Abstraction for a file source
/// </summary>
public interface IFileSyncSource
{
    /// <summary>
    /// Reads file content as stream
    /// </summary>
    Task<Stream> ReadFileAsync(string relativePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets manifest (for comparison)
    /// </summary>
    Task<ReleaseManifest> GetManifestAsync(string channel, CancellationToken cancellationToken = default);
}
