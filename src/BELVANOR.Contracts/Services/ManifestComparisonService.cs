using System.Security.Cryptography;

namespace BELVANOR.Contracts.Services;

/// <summary>
/// Shared manifest comparison and hash scanning logic.
/// </summary>
public static class ManifestComparisonService
{
    /// <summary>
    /// Builds a local file manifest by hashing all files that exist locally.
    /// Uses parallel hashing for performance (O(n) scan, but exactly once).
    /// </summary>
    /// <param name="filesToCheck">Files to check and hash</param>
    /// <param name="getLocalPath">Function to resolve local path from relative path</param>
    /// <param name="progress">Optional progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary mapping relative path to local SHA256 hash</returns>
    public static async Task<Dictionary<string, string>> BuildLocalManifestAsync(
        IEnumerable<FileManifest> filesToCheck,
        Func<FileManifest, string> getLocalPath,
        IProgress<ManifestScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Missing files are dropped before hashing, so they never get a key in the result.
        // CompareManifests then treats them as new and never as obsolete.
        var filesList = filesToCheck.Where(f => File.Exists(getLocalPath(f))).ToList();
        var localHashes = new Dictionary<string, string>();
        var hashesLock = new object();
        var processedFiles = 0;
        var totalFiles = filesList.Count;
        var startTime = DateTime.UtcNow;
        var lastUpdateTime = DateTime.UtcNow;

        await Parallel.ForEachAsync(
            filesList,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                CancellationToken = cancellationToken
            },
            async (file, ct) =>
            {
                var localPath = getLocalPath(file);
                var hash = await CalculateSHA256Async(localPath, ct);
                
                lock (hashesLock)
                {
                    // Keyed by manifest path, so two entries with the same Path keep whichever
                    // hash finished last.
                    localHashes[file.Path] = hash;
                    // The counter already sits inside the lock, so the Interlocked call is not
                    // what orders increments. The lock also guards lastUpdateTime and keeps
                    // progress reports in order.
                    var current = Interlocked.Increment(ref processedFiles);
                    
                    // Throttle progress updates (max 10/sec)
                    var now = DateTime.UtcNow;
                    // The final file always reports, so consumers see 100% even if it lands within
                    // 100 ms of the previous update.
                    if ((now - lastUpdateTime).TotalMilliseconds >= 100 || current == totalFiles)
                    {
                        lastUpdateTime = now;
                        var percentage = totalFiles > 0 ? (current * 100.0 / totalFiles) : 0;
                        var elapsed = (now - startTime).TotalSeconds;
                        // Average rate since start, not instantaneous. For example, 500 files
                        // after 4 seconds reports 125 files/sec.
                        var speed = elapsed > 0 ? current / elapsed : 0;
                        
                        progress?.Report(new ManifestScanProgress
                        {
                            ProcessedFiles = current,
                            TotalFiles = totalFiles,
                            Percentage = percentage,
                            FilesPerSecond = speed
                        });
                    }
                }
            });

        return localHashes;
    }

    /// <summary>
    /// Compares remote manifest against local hashes to determine sync requirements.
    /// </summary>
    /// <param name="remoteManifest">Remote release manifest</param>
    /// <param name="localHashes">Local file hashes (from BuildLocalManifestAsync)</param>
    /// <returns>Comparison result with files to sync, delete, and unchanged count</returns>
    public static ManifestComparison CompareManifests(
        ReleaseManifest remoteManifest,
        Dictionary<string, string> localHashes)
    {
        // ToDictionary throws ArgumentException if the remote manifest lists the same Path twice.
        var remoteHashes = remoteManifest.Files.ToDictionary(f => f.Path, f => f.Sha256);
        var filesToSync = new List<FileManifest>();
        var filesToDelete = new List<string>();

        // Find new or changed files
        foreach (var file in remoteManifest.Files)
        {
            // Paths are compared with the default ordinal comparer, so a case difference counts as
            // a different file.
            if (!localHashes.ContainsKey(file.Path))
            {
                filesToSync.Add(file);
            }
            else if (localHashes[file.Path] != file.Sha256)
            {
                filesToSync.Add(file);
            }
        }

        // Find obsolete files (exist locally but not in manifest)
        foreach (var localPath in localHashes.Keys)
        {
            if (!remoteHashes.ContainsKey(localPath))
            {
                filesToDelete.Add(localPath);
            }
        }

        // Files present with a matching hash count as unchanged. For example, 100 remote files
        // with 7 to sync gives 93.
        return new ManifestComparison
        {
            FilesToSync = filesToSync,
            FilesToDelete = filesToDelete,
            UnchangedCount = remoteManifest.Files.Count - filesToSync.Count
        };
    }

    /// <summary>
    /// Calculates SHA-256 hash of a file using sequential I/O for optimal performance.
    /// </summary>
    public static async Task<string> CalculateSHA256Async(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // FileShare.Read allows other readers during hashing but makes the open fail if another
        // process holds the file for writing.
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 512 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        
        using var sha256 = SHA256.Create();
        // Always hashes from the stream's current position to its end; the stream is freshly
        // opened at offset 0, so the whole file is covered.
        var hash = await sha256.ComputeHashAsync(stream, cancellationToken);
        // Produces 64 lowercase hex characters without dashes, e.g. bytes 0xAB 0x01 become "ab01".
        // Manifest hashes must use the same form, because CompareManifests uses ordinal string
        // equality.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}

/// <summary>
/// Progress report for manifest scanning operation.
/// </summary>
public sealed class ManifestScanProgress
{
    /// <summary>Number of files processed so far.</summary>
    public int ProcessedFiles { get; init; }
    
    /// <summary>Total number of files to process.</summary>
    public int TotalFiles { get; init; }
    
    /// <summary>Percentage complete (0-100).</summary>
    public double Percentage { get; init; }
    
    /// <summary>Processing speed in files/second.</summary>
    public double FilesPerSecond { get; init; }
}

/// <summary>
/// Result of comparing remote manifest against local state.
/// </summary>
public sealed class ManifestComparison
{
    /// <summary>Files that need to be downloaded/synced.</summary>
    public required List<FileManifest> FilesToSync { get; init; }
    
    /// <summary>Files that should be deleted (obsolete).</summary>
    public required List<string> FilesToDelete { get; init; }
    
    /// <summary>Count of files that are unchanged.</summary>
    public required int UnchangedCount { get; init; }
}
