/*
 * Builds a release manifest from files under a base directory: each listed relative path that
 * exists is hashed with SHA-256 and recorded with its size and a forward-slash path. Files are
 * handled concurrently, and each worker adds its entry to a shared list and updates throttled
 * progress while holding one lock. After all workers finish, the entries are ordered by path and
 * wrapped with the given version and channel, the current UTC time and a fixed minimum launcher
 * version.
 */
using BELVANOR.Contracts;
using BELVANOR.Contracts.Services;
using BELVANOR.Contracts.Services.Sync.Abstractions;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Shared.Sync;

public class ManifestGenerator : IManifestGenerator
{
    private readonly ILogger<ManifestGenerator> _logger;

    public ManifestGenerator(ILogger<ManifestGenerator> logger)
    {
        // A null logger fails at construction, so the logging calls below need no null checks.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ReleaseManifest> GenerateAsync(
        string basePath,
        IEnumerable<string> filePaths,
        string version,
        string channel,
        IProgress<ManifestScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This is checked before any file is read, so a wrong base path throws instead of yielding
        // an empty manifest.
        if (!Directory.Exists(basePath))
            throw new DirectoryNotFoundException($"Base path does not exist: {basePath}");

        // The input is copied once because it is enumerated twice, by the count below and by the
        // parallel loop.
        var filesList = filePaths.ToList();
        _logger.LogInformation("Generating manifest for {FileCount} files in {BasePath}", filesList.Count, basePath);

        var fileManifests = new List<FileManifest>();
        var processedFiles = 0;
        // Files missing from disk are skipped below, so the total counts only those that exist and
        // the last processed file still reaches it.
        var totalFiles = filesList.Count(relativePath => File.Exists(Path.Combine(basePath, relativePath)));
        var startTime = DateTime.UtcNow;
        var lastUpdateTime = DateTime.UtcNow;
        // Guards fileManifests, processedFiles and lastUpdateTime, which every worker shares; List
        // is not thread-safe.
        var filesLock = new object();

        // Process files in parallel for better performance
        await Parallel.ForEachAsync(filesList,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                CancellationToken = cancellationToken
            },
            async (relativePath, ct) =>
            {
                var fullPath = Path.Combine(basePath, relativePath);

                // A missing file is logged and skipped. It is left out of the manifest and of the
                // processed count.
                if (!File.Exists(fullPath))
                {
                    _logger.LogWarning("File not found: {Path}", relativePath);
                    return;
                }

                var fileInfo = new FileInfo(fullPath);
                // Hashing runs outside the lock so files are read concurrently, and it takes the
                // loop's cancellation token.
                var sha256 = await ManifestComparisonService.CalculateSHA256Async(fullPath, ct);

                var fileManifest = new FileManifest
                {
                    Path = relativePath.Replace('\\', '/'), // Normalize to forward slashes
                    Size = fileInfo.Length,
                    Sha256 = sha256
                };

                lock (filesLock)
                {
                    fileManifests.Add(fileManifest);
                    
                    // Optimize progress reporting with time-based throttling (100ms threshold)
                    var currentTime = DateTime.UtcNow;
                    // processedFiles still holds the count before this file, so plus one is this
                    // file's ordinal; with 4 existing files the fourth reports regardless of
                    // elapsed time.
                    if ((currentTime - lastUpdateTime).TotalMilliseconds >= 100 || 
                        processedFiles + 1 == totalFiles) // Always report on last file
                    {
                        lastUpdateTime = currentTime;
                        
                        // For 3 of 8 files this gives 37.5; a zero total yields 0 instead of
                        // dividing by zero.
                        var percentage = totalFiles > 0 ? (processedFiles + 1) * 100.0 / totalFiles : 0;
                        var elapsedSeconds = (currentTime - startTime).TotalSeconds;
                        // For example, 50 files after 2.5 seconds gives 20 per second; zero
                        // elapsed time gives 0.
                        var filesPerSecond = elapsedSeconds > 0 ? (processedFiles + 1) / elapsedSeconds : 0;
                        
                        progress?.Report(new ManifestScanProgress
                        {
                            ProcessedFiles = processedFiles + 1,
                            TotalFiles = totalFiles,
                            Percentage = percentage,
                            FilesPerSecond = filesPerSecond
                        });
                    }
                    
                    // Incremented only after reporting, which is why the report uses
                    // processedFiles + 1.
                    processedFiles++;
                }
            });

        // Sort by path for consistent manifest generation
        var sortedFiles = fileManifests.OrderBy(f => f.Path).ToList();

        // ReleaseDate is the generation time, not a file time, and MinLauncherVersion is the same
        // constant for every manifest.
        var manifest = new ReleaseManifest
        {
            Version = version,
            Channel = channel,
            Files = sortedFiles,
            ReleaseDate = DateTimeOffset.UtcNow,
            MinLauncherVersion = "1.0.0"
        };

        _logger.LogInformation("Generated manifest: {Version}, {FileCount} files, {TotalSize} bytes",
            version, manifest.Files.Count, manifest.TotalSize);

        return manifest;
    }
}
