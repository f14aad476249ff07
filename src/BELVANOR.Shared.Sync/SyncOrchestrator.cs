/*
 * Copies the files of a release manifest from a source to a destination and returns a SyncResult
 * with counts, bytes, elapsed time and any per-file failures. SyncAsync runs the steps in a fixed
 * order: compare the source manifest with an optional remote manifest, pre-create destination
 * directories, delete obsolete remote files, transfer files in parallel with retries, then
 * optionally verify hashes. Each step reports to one optional IProgress<SyncProgress> through
 * ReportProgress. During the parallel transfer, worker callbacks share counters, a throttle
 * timestamp and a dictionary of in-flight byte counts, all guarded by one lock or by concurrent
 * collections. Any exception that escapes a step becomes a failed result instead of propagating.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using BELVANOR.Contracts;
using BELVANOR.Contracts.Services;
using BELVANOR.Contracts.Services.Sync;
using BELVANOR.Contracts.Services.Sync.Abstractions;
using BELVANOR.Shared.Sync.Streams;
using static BELVANOR.Contracts.Services.ManifestComparisonService;

namespace BELVANOR.Shared.Sync;

/// <summary>
/// Orchestrates file synchronization between source and destination using parallel transfers.
/// Supports SFTP and other remote backends via the IFileSyncDestination abstraction.
/// </summary>
public class SyncOrchestrator
{
    private readonly ILogger<SyncOrchestrator> _logger;

    public SyncOrchestrator(ILogger<SyncOrchestrator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Syncs files from source to destination.
    /// </summary>
    /// <param name="source">Source file provider.</param>
    /// <param name="destination">Destination file provider.</param>
    /// <param name="sourceManifest">Manifest of source files (files to upload).</param>
    /// <param name="channel">Release channel (e.g., "stable", "beta").</param>
    /// <param name="options">Sync options.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="remoteManifest">Manifest of files in destination (for comparison). If null, will sync all files.</param>
    /// <returns>Sync result.</returns>
    public async Task<SyncResult> SyncAsync(
        IFileSyncSource source,
        IFileSyncDestination destination,
        ReleaseManifest sourceManifest,
        string channel,
        SyncOptions options,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default,
        ReleaseManifest? remoteManifest = null)
    {
        // Started before the try so that every return path, including the exception path, reports
        // the full elapsed time.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation(
                "Starting sync: {Version} (channel: {Channel}), {FileCount} files, {TotalSize} bytes",
                sourceManifest.Version, channel, sourceManifest.Files.Count, sourceManifest.TotalSize);

            ReportProgress(progress, SyncOperation.Initializing, "Initializing sync operation...");

            // Step 2: Determine files to sync
            var (filesToSync, filesToDelete) = await DetermineFilesToSyncAsync(
                sourceManifest, destination, progress, cancellationToken, remoteManifest);

            // With nothing to transfer or delete, the run ends here as a success and every source
            // file counts as skipped. The directory, delete, transfer and verify steps are not
            // run.
            if (filesToSync.Count == 0 && filesToDelete.Count == 0)
            {
                _logger.LogInformation("No files to sync - everything is up to date");
                ReportProgress(progress, SyncOperation.Completed, "Already up to date");
                
                return new SyncResult
                {
                    Success = true,
                    FilesTransferred = 0,
                    FilesSkipped = sourceManifest.Files.Count,
                    FilesDeleted = 0,
                    BytesTransferred = 0,
                    Elapsed = stopwatch.Elapsed
                };
            }

            var totalBytesToTransfer = filesToSync.Sum(f => f.Size);
            // Example: 100 source files with 12 to sync gives 88 skipped. Deletions do not affect
            // this count.
            var skippedFiles = sourceManifest.Files.Count - filesToSync.Count;
            
            _logger.LogInformation(
                "Sync plan: Transfer {TransferCount} files ({TransferBytes} bytes), Skip {SkipCount}, Delete {DeleteCount}",
                filesToSync.Count, totalBytesToTransfer, skippedFiles, filesToDelete.Count);

            // Step 3: Pre-create directories (critical for SFTP performance)
            if (!options.SkipDirectoryPreCreation && filesToSync.Count > 0)
            {
                // Runs before the deletions and the transfer, so upload workers write into
                // directories that already exist.
                await PreCreateDirectoriesAsync(filesToSync, destination, progress, cancellationToken);
            }

            // Step 4: Delete obsolete files
            var deletedCount = 0;
            if (options.DeleteObsoleteFiles && filesToDelete.Count > 0)
            {
                // Deletion happens before any upload, so obsolete files are gone even if the
                // transfer later fails.
                deletedCount = await DeleteObsoleteFilesAsync(
                    filesToDelete, destination, progress, cancellationToken);
            }

            // Step 5: Transfer files in parallel
            var transferResult = await TransferFilesAsync(
                source, destination, filesToSync, options, progress, cancellationToken);

            // On a transfer failure, the run returns here without verification. Deletions already
            // done are reported, and FilesTransferred counts only the files that succeeded.
            if (!transferResult.Success)
            {
                return new SyncResult
                {
                    Success = false,
                    FilesTransferred = transferResult.SuccessCount,
                    FilesSkipped = skippedFiles,
                    FilesDeleted = deletedCount,
                    BytesTransferred = transferResult.BytesTransferred,
                    Elapsed = stopwatch.Elapsed,
                    ErrorMessage = $"Failed to transfer {transferResult.Failures.Count} file(s)",
                    Failures = transferResult.Failures
                };
            }

            // Step 6: Verify (optional, SFTP usually doesn't support post-transfer verification without download)
            if (!options.VerifyImmediately)
            {
                // The batch pass runs only when VerifyImmediately is off. When it is on, each file
                // was already hashed inside TransferFilesAsync, so every file is checked in
                // exactly one of the two places.
                var verificationResult = await VerifyFilesAsync(
                    filesToSync, destination, progress, cancellationToken);

                if (!verificationResult.Success)
                {
                    return new SyncResult
                    {
                        Success = false,
                        FilesTransferred = transferResult.SuccessCount,
                        FilesSkipped = skippedFiles,
                        FilesDeleted = deletedCount,
                        BytesTransferred = transferResult.BytesTransferred,
                        Elapsed = stopwatch.Elapsed,
                        ErrorMessage = "File verification failed",
                        Failures = verificationResult.Failures
                    };
                }
            }

            // Success!
            ReportProgress(progress, SyncOperation.Completed, "Sync completed successfully");
            
            _logger.LogInformation(
                "Sync completed: {Transferred} transferred, {Skipped} skipped, {Deleted} deleted in {Elapsed:mm\\:ss}",
                transferResult.SuccessCount, skippedFiles, deletedCount, stopwatch.Elapsed);

            return new SyncResult
            {
                Success = true,
                FilesTransferred = transferResult.SuccessCount,
                FilesSkipped = skippedFiles,
                FilesDeleted = deletedCount,
                BytesTransferred = transferResult.BytesTransferred,
                Elapsed = stopwatch.Elapsed
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sync failed with exception");
            // Any exception lands here, including cancellation or a duplicate path in the remote
            // manifest. The caller still gets a Failed progress report and a result instead of an
            // exception.
            ReportProgress(progress, SyncOperation.Failed, $"Sync failed: {ex.Message}");

            // Counters are zero here even if some files were deleted or transferred before the
            // exception, because this path does not track partial work.
            return new SyncResult
            {
                Success = false,
                FilesTransferred = 0,
                FilesSkipped = 0,
                FilesDeleted = 0,
                BytesTransferred = 0,
                Elapsed = stopwatch.Elapsed,
                ErrorMessage = ex.Message
            };
        }
    }

    #region Private Methods

    /// <summary>
    /// Returns an already completed task, since no step awaits anything. With no remote manifest,
    /// every source file is returned for upload and the delete list is empty, so nothing remote is
    /// removed.
    /// </summary>
    private Task<(List<FileManifest> filesToSync, List<string> filesToDelete)> DetermineFilesToSyncAsync(
        ReleaseManifest sourceManifest,
        IFileSyncDestination destination,
        IProgress<SyncProgress>? progress,
        CancellationToken cancellationToken,
        ReleaseManifest? remoteManifest = null)
    {
        // If no remote manifest provided, we can't compare - sync everything
        if (remoteManifest == null)
        {
            _logger.LogWarning("No remote manifest provided - will sync all files");
            return Task.FromResult((sourceManifest.Files.ToList(), new List<string>()));
        }

        _logger.LogInformation("Using remote manifest: {Version}, {FileCount} files", 
            remoteManifest.Version, remoteManifest.Files.Count);

        // The remote manifest is next keyed by path to its Sha256. ToDictionary throws on a
        // duplicate path, and SyncAsync's catch turns that into a failed result.
        ReportProgress(progress, SyncOperation.ComparingManifests, "Comparing with remote manifest...");

        // Build dictionary from remote manifest for fast lookup
        var remoteFiles = remoteManifest.Files.ToDictionary(f => f.Path, f => f.Sha256);
        
        // Use existing comparison service
        var comparison = CompareManifests(sourceManifest, remoteFiles);

        _logger.LogInformation(
            "Comparison complete: {ToSync} to sync, {ToDelete} to delete, {Unchanged} unchanged",
            comparison.FilesToSync.Count, comparison.FilesToDelete.Count, comparison.UnchangedCount);

        // The lists come straight from CompareManifests, so they decide what SyncAsync transfers,
        // skips and deletes.
        return Task.FromResult((comparison.FilesToSync, comparison.FilesToDelete));
    }

    /// <summary>
    /// Creates every distinct parent directory of the files to upload, one at a time and in
    /// path-length order. Only the immediate parent of each file is collected, so an intermediate
    /// directory appears in the list only if some file sits directly in it.
    /// </summary>
    private async Task PreCreateDirectoriesAsync(
        List<FileManifest> files,
        IFileSyncDestination destination,
        IProgress<SyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Generic implementation using forward slashes (works for both SFTP and local FS)
        var directories = files
            .Select(f => Path.GetDirectoryName(f.Path)?.Replace('\\', '/'))
            .Where(d => !string.IsNullOrEmpty(d))
            .Distinct()
            .OrderBy(d => d!.Length) // Shortest first (parents before children)
            .ToList();

        // Reached when every file is at the root: GetDirectoryName yields an empty string for a
        // bare name like "c.txt", and the filter removes it.
        if (directories.Count == 0)
            return;

        _logger.LogInformation("Pre-creating {Count} directories", directories.Count);
        ReportProgress(progress, SyncOperation.CreatingDirectories, 
            $"Creating {directories.Count} directories...");

        var dirCount = 0;
        // Used only to compute the directories-per-second figure in the progress messages.
        var startTime = DateTime.UtcNow;

        foreach (var dir in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await destination.EnsureDirectoryAsync(dir!, cancellationToken);

            dirCount++;

            // Progress is sent after every tenth directory and after the last one. Example: 25
            // directories report at 10, 20 and 25.
            if (dirCount % 10 == 0 || dirCount == directories.Count)
            {
                var elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
                // Example: 20 directories created in 4 seconds shows "5 dirs/sec". The zero guard
                // keeps a division by zero out of the message.
                var dirsPerSec = elapsed > 0 ? dirCount / elapsed : 0;
                
                ReportProgress(progress, SyncOperation.CreatingDirectories,
                    $"Created {dirCount}/{directories.Count} directories ({dirsPerSec:F0} dirs/sec)");
            }
        }

        _logger.LogInformation("Created {Count} directories", directories.Count);
    }

    /// <summary>
    /// Deletes remote files one by one and returns how many deletions succeeded.
    /// </summary>
    private async Task<int> DeleteObsoleteFilesAsync(
        List<string> filesToDelete,
        IFileSyncDestination destination,
        IProgress<SyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Deleting {Count} obsolete files", filesToDelete.Count);
        ReportProgress(progress, SyncOperation.DeletingObsoleteFiles, $"Deleting {filesToDelete.Count} obsolete files...");

        var deletedCount = 0;

        // A failed delete is logged and skipped without being counted, so the returned count can
        // be lower than the list size.
        foreach (var file in filesToDelete)
        {
            // This cancellation check is outside the try, so cancellation stops the loop instead
            // of being logged as a failed delete.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await destination.DeleteFileAsync(file, cancellationToken);
                deletedCount++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete obsolete file: {File}", file);
            }
        }

        _logger.LogInformation("Deleted {Count} obsolete files", deletedCount);
        return deletedCount;
    }

    /// <summary>
    /// Uploads files concurrently, up to MaxConcurrency at once, and returns how many files
    /// completed and their total bytes. A file counts only if it transferred and passed any
    /// immediate hash check; everything else goes into the failure list.
    /// </summary>
    private async Task<TransferResult> TransferFilesAsync(
        IFileSyncSource source,
        IFileSyncDestination destination,
        List<FileManifest> files,
        SyncOptions options,
        IProgress<SyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        // An empty list returns success at once, without starting the parallel loop or reporting
        // progress.
        if (files.Count == 0)
        {
            return new TransferResult { Success = true, SuccessCount = 0, BytesTransferred = 0 };
        }

        _logger.LogInformation("Transferring {Count} files with concurrency {Concurrency}",
            files.Count, options.MaxConcurrency);

        // Order files by size (largest first) for better throughput utilization
        var orderedFiles = options.SortBySize
            ? files.OrderByDescending(f => f.Size).ToList()
            : files;

        // Totals are fixed before the loop and are used as the denominators for every progress and
        // remaining-time figure.
        var totalFiles = orderedFiles.Count;
        var totalBytes = orderedFiles.Sum(f => f.Size);
        var processedFiles = 0;
        var processedBytes = 0L;
        var currentFile = string.Empty;

        // Guards processedFiles, processedBytes, currentFile and lastUpdateTime, which both the
        // per-chunk callbacks and the per-file completion code read and write.
        var stateLock = new object();
        var lastUpdateTime = DateTime.UtcNow;
        var startTime = DateTime.UtcNow;

        // Holds the partial byte count of each file still in flight, keyed by manifest path. It is
        // summed into the live progress figure.
        var activeTransfers = new ConcurrentDictionary<string, FileTransferProgress>();
        // A concurrent bag, because workers add failures in parallel.
        var failures = new ConcurrentBag<FileTransferFailure>();

        ReportProgress(progress, SyncOperation.TransferringFiles,
            $"Transferring {totalFiles} files...",
            filesProcessed: 0,
            totalFiles: totalFiles,
            bytesProcessed: 0,
            totalBytes: totalBytes);

        // Each body catches its own exceptions, so one failed file does not stop the other files.
        await Parallel.ForEachAsync(
            orderedFiles,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = options.MaxConcurrency,
                CancellationToken = cancellationToken
            },
            async (file, ct) =>
            {
                // One Progress instance per file. Its callback refreshes that file's partial count
                // and, at most once per ProgressThrottleMs, reports a combined figure for the
                // whole transfer.
                var fileProgress = new Progress<FileTransferProgress>(fileTransferProgress =>
                {
                    // This is keyed by file path, so each report replaces the previous partial
                    // count for that file. The entry is removed once the file finishes, so its
                    // bytes are counted through processedBytes and not twice; a report that
                    // arrives after that finds no entry and is not added again.
                    if (activeTransfers.TryGetValue(fileTransferProgress.FilePath, out var previous))
                        activeTransfers.TryUpdate(fileTransferProgress.FilePath, fileTransferProgress, previous);

                    // Throttled progress updates
                    lock (stateLock)
                    {
                        currentFile = fileTransferProgress.FilePath;

                        var now = DateTime.UtcNow;
                        // The throttle timestamp is shared by all files, so the total report rate
                        // stays bounded no matter how many workers are running.
                        if ((now - lastUpdateTime).TotalMilliseconds >= options.ProgressThrottleMs)
                        {
                            lastUpdateTime = now;

                            // Example: 300 bytes from finished files plus in-flight counts of 40
                            // and 60 gives 400. With 1000 total bytes after 4 s, that is 100 B/s
                            // and (1000 − 400) / 100 = 6 s remaining.
                            var currentBytesTransferred = activeTransfers.Values.Sum(p => p.BytesTransferred);
                            var combinedBytes = processedBytes + currentBytesTransferred;
                            var elapsedSeconds = (now - startTime).TotalSeconds;
                            var currentThroughput = elapsedSeconds > 0 ? combinedBytes / elapsedSeconds : 0;
                            var estimatedRemaining = currentThroughput > 0
                                ? (totalBytes - combinedBytes) / currentThroughput
                                : 0;

                            ReportProgress(progress, SyncOperation.TransferringFiles,
                                $"Transferred {processedFiles}/{totalFiles} files",
                                filesProcessed: processedFiles,
                                totalFiles: totalFiles,
                                bytesProcessed: combinedBytes,
                                totalBytes: totalBytes,
                                currentFile: currentFile,
                                bytesPerSecond: currentThroughput,
                                estimatedSecondsRemaining: estimatedRemaining);
                        }
                    }
                });

                // The file's entry exists from here until it finishes; its reports only update it.
                activeTransfers[file.Path] = new FileTransferProgress { FilePath = file.Path, BytesTransferred = 0, TotalBytes = file.Size };
                // The update only lands when the destination reports the same FilePath as the
                // manifest path used as the key.
                try
                {
                    await TransferFileWithRetryAsync(source, destination, file, options, fileProgress, ct);

                    // Removed before any hash check, so a file being verified shows neither
                    // partial bytes nor completed bytes.
                    activeTransfers.TryRemove(file.Path, out _);

                    // Verify transfer if requested
                    if (options.VerifyImmediately)
                    {
                        // An empty full path means the destination cannot be hashed locally. The
                        // file is then counted as done without a check.
                        var fullPath = destination.GetFullPath(file.Path);
                        if (!string.IsNullOrEmpty(fullPath))
                        {
                            var uploadedSha256 = await CalculateSHA256Async(fullPath, ct);
                            
                            // A plain != comparison, which is ordinal and case-sensitive, so both
                            // hashes must be in the same text form.
                            if (uploadedSha256 != file.Sha256)
                            {
                                _logger.LogError(
                                    "Verification failed for {File}: hash mismatch",
                                    file.Path);

                                failures.Add(new FileTransferFailure
                                {
                                    FilePath = file.Path,
                                    ErrorMessage = "Hash verification failed"
                                });

                                return; // Exit without incrementing counters
                            }
                        }
                    }

                    // Update completed file stats
                    lock (stateLock)
                    {
                        // A file reaches this point only after transfer and any hash check
                        // succeeded, so these counters measure confirmed files only.
                        processedFiles++;
                        processedBytes += file.Size;
                        currentFile = file.Path;

                        var now = DateTime.UtcNow;
                        // Hitting the file total forces a final report past the throttle. That
                        // only happens when every file succeeded, because failed files never
                        // increment processedFiles.
                        if ((now - lastUpdateTime).TotalMilliseconds >= options.ProgressThrottleMs ||
                            processedFiles == totalFiles)
                        {
                            lastUpdateTime = now;

                            var elapsedSeconds = (now - startTime).TotalSeconds;
                            var currentThroughput = elapsedSeconds > 0
                                ? processedBytes / elapsedSeconds
                                : 0;
                            var estimatedRemaining = currentThroughput > 0
                                ? (totalBytes - processedBytes) / currentThroughput
                                : 0;

                            ReportProgress(progress, SyncOperation.TransferringFiles,
                                $"Transferred {processedFiles}/{totalFiles} files",
                                filesProcessed: processedFiles,
                                totalFiles: totalFiles,
                                bytesProcessed: processedBytes,
                                totalBytes: totalBytes,
                                currentFile: currentFile,
                                bytesPerSecond: currentThroughput,
                                estimatedSecondsRemaining: estimatedRemaining);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to transfer {File}", file.Path);
                    // Removing the entry keeps a failed file's partial bytes out of later progress
                    // sums.
                    activeTransfers.TryRemove(file.Path, out _);

                    failures.Add(new FileTransferFailure
                    {
                        FilePath = file.Path,
                        ErrorMessage = ex.Message
                    });
                }
            });

        // Read after the loop has finished, so processedFiles and processedBytes below no longer
        // change and need no lock.
        var failureList = failures.ToList();

        // Even one failure makes the whole transfer unsuccessful, though the counts of successful
        // files are still returned.
        if (failureList.Count > 0)
        {
            _logger.LogError("Transfer failed: {FailureCount} file(s) failed", failureList.Count);

            return new TransferResult
            {
                Success = false,
                SuccessCount = processedFiles,
                BytesTransferred = processedBytes,
                Failures = failureList
            };
        }

        _logger.LogInformation("Transfer completed: {Count} files, {Bytes} bytes",
            processedFiles, processedBytes);

        return new TransferResult
        {
            Success = true,
            SuccessCount = processedFiles,
            BytesTransferred = processedBytes
        };
    }

    /// <summary>
    /// Uploads one file, streaming from source to destination, and retries transient errors with
    /// growing delays. Each attempt reopens the source stream, so a retry restarts the file from
    /// the beginning.
    /// </summary>
    private async Task TransferFileWithRetryAsync(
        IFileSyncSource source,
        IFileSyncDestination destination,
        FileManifest file,
        SyncOptions options,
        IProgress<FileTransferProgress>? fileProgress,
        CancellationToken cancellationToken)
    {
        int[] retryDelays = [ 2000, 4000, 8000 ]; // exponential backoff up to 8 seconds
        var attempt = 0;

        // There are up to four attempts: attempt 0 plus three retries. A transient failure on
        // attempt 0 waits 2000 ms, on attempt 1 waits 4000 ms, and on attempt 2 waits 8000 ms. On
        // attempt 3 the filter is false, so the error falls to the next catch and is rethrown.
        while (attempt <= retryDelays.Length)
        {
            try
            {
                await using var sourceStream = await source.ReadFileAsync(file.Path, cancellationToken);

                // Apply bandwidth throttling if configured
                if (options.MaxBytesPerSecond > 0)
                {
                    // Only the wrapped stream is passed on, so the byte limit applies to what the
                    // destination reads.
                    await using var throttledStream = new ThrottledStream(sourceStream, options.MaxBytesPerSecond);
                    await destination.WriteFileAsync(file.Path, throttledStream, fileProgress, cancellationToken);
                }
                else
                {
                    await destination.WriteFileAsync(file.Path, sourceStream, fileProgress, cancellationToken);
                }

                return; // Success
            }
            catch (Exception ex) when (attempt < retryDelays.Length && IsTransientError(ex))
            {
                var delay = retryDelays[attempt];
                _logger.LogWarning(ex,
                    "Transient error transferring {File}, retrying in {Delay}ms (attempt {Attempt}/{MaxRetries})",
                    file.Path, delay, attempt + 1, retryDelays.Length);

                // The delay honours cancellation, so a cancelled run stops waiting and the
                // exception leaves the method.
                await Task.Delay(delay, cancellationToken);
            }
            catch (Exception ex)
            {
                // The final error is logged only after all retries are used up. A non-transient
                // error on an earlier attempt is rethrown without logging here and is logged by
                // the caller.
                if (attempt == retryDelays.Length)
                {
                    _logger.LogError(ex,
                        "Failed to transfer {File} after {MaxRetries} retries",
                        file.Path, retryDelays.Length);
                }
                throw;
            }

            attempt++;
        }
    }

    /// <summary>
    /// Treats an exception as retryable if it, or its direct inner exception, is an I/O, timeout or
    /// socket error. It also counts if its message contains "timeout" or "connection" in any letter
    /// case, such as "Connection reset".
    /// </summary>
    private bool IsTransientError(Exception ex)
    {
        return ex is IOException ||
               ex is TimeoutException ||
               ex is System.Net.Sockets.SocketException ||
               ex.InnerException is IOException ||
               ex.InnerException is TimeoutException ||
               ex.InnerException is System.Net.Sockets.SocketException ||
               ex.Message?.Contains("timeout", StringComparison.OrdinalIgnoreCase) == true ||
               ex.Message?.Contains("connection", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Hashes each transferred file through the destination's full path and compares the result
    /// with the manifest hash. Mismatches and exceptions are collected as failures; the loop goes
    /// on to check every file.
    /// </summary>
    private async Task<VerificationResult> VerifyFilesAsync(
        List<FileManifest> files,
        IFileSyncDestination destination,
        IProgress<SyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Verifying {Count} files", files.Count);
        ReportProgress(progress, SyncOperation.VerifyingFiles, "Verifying files...");

        var failures = new List<FileTransferFailure>();
        var verified = 0;

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Files without a local full path are skipped and not counted as verified. If every
            // file is skipped, the result is still a success.
            var fullPath = destination.GetFullPath(file.Path);
            if (string.IsNullOrEmpty(fullPath))
            {
                _logger.LogWarning("Cannot verify {File}: destination does not support verification", file.Path);
                continue;
            }

            ReportProgress(progress, SyncOperation.VerifyingFiles,
                $"Verifying {file.Path}...",
                filesProcessed: verified,
                totalFiles: files.Count);

            try
            {
                // Exceptions from reading or hashing are caught per file, so one unreadable file
                // does not stop the check of the rest.
                var actualSha256 = await CalculateSHA256Async(fullPath, cancellationToken);

                if (actualSha256 != file.Sha256)
                {
                    _logger.LogError(
                        "Verification failed for {File}: hash mismatch",
                        file.Path);

                    failures.Add(new FileTransferFailure
                    {
                        FilePath = file.Path,
                        ErrorMessage = "Hash verification failed"
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Verification failed for {File}", file.Path);

                failures.Add(new FileTransferFailure
                {
                    FilePath = file.Path,
                    ErrorMessage = ex.Message
                });
            }

            // Counts files that were checked, including those that failed, so the progress figure
            // shows how many have been examined.
            verified++;
        }

        if (failures.Count > 0)
        {
            return new VerificationResult
            {
                Success = false,
                Failures = failures
            };
        }

        // Reached only with zero failures. The count may be lower than the file count when some
        // files could not be verified.
        _logger.LogInformation("Verification completed: {Count} files verified", verified);
        return new VerificationResult { Success = true };
    }

    /// <summary>
    /// Counts in this result cover only confirmed files. Failures holds one entry per failed file
    /// and is empty on success.
    /// </summary>
    private sealed class TransferResult
    {
        public required bool Success { get; init; }
        public required int SuccessCount { get; init; }
        public required long BytesTransferred { get; init; }
        public IReadOnlyList<FileTransferFailure> Failures { get; init; } = [];
    }

    /// <summary>
    /// Failures is empty unless Success is false.
    /// </summary>
    private sealed class VerificationResult
    {
        public required bool Success { get; init; }
        public IReadOnlyList<FileTransferFailure> Failures { get; init; } = [];
    }

    /// <summary>
    /// Sends one snapshot to the optional reporter. With a null reporter it does nothing, and any
    /// figure not supplied is sent as zero or null.
    /// </summary>
    private void ReportProgress(
        IProgress<SyncProgress>? progress,
        SyncOperation operation,
        string message,
        int filesProcessed = 0,
        int totalFiles = 0,
        long bytesProcessed = 0,
        long totalBytes = 0,
        string? currentFile = null,
        double? bytesPerSecond = null,
        double? estimatedSecondsRemaining = null)
    {
        progress?.Report(new SyncProgress
        {
            Operation = operation,
            StatusMessage = message,
            FilesProcessed = filesProcessed,
            TotalFiles = totalFiles,
            BytesProcessed = bytesProcessed,
            TotalBytes = totalBytes,
            CurrentFile = currentFile,
            BytesPerSecond = bytesPerSecond,
            EstimatedSecondsRemaining = estimatedSecondsRemaining
        });
    }

    #endregion
}
