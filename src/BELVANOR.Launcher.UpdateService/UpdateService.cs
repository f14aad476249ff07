using System.IO;
using BELVANOR.Contracts;
using BELVANOR.Contracts.Services;
using BELVANOR.Contracts.Services.Sync;
using BELVANOR.Launcher.UpdateService.Providers;
using BELVANOR.Shared.Sync;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Production implementation of IUpdateService that fetches from the backend API
/// and applies updates using concurrent multi-stream downloads.
/// </summary>
public sealed class UpdateService(
    Core.Services.IManifestService manifestService,
    SyncOrchestrator syncOrchestrator,
    HttpClient httpClient,
    ILogger<UpdateService> logger,
    ILoggerFactory loggerFactory,
    IOptions<UpdateOptions> options,
    FileUnblockService unblockService) : Core.Services.IUpdateService
{
    /// <summary>
    /// Manifest lookup, sync orchestration and unblocking are injected; the HTTP source and file
    /// destination are built per update because they depend on the channel and install path.
    /// </summary>
    private readonly Core.Services.IManifestService _manifestService = manifestService;
    private readonly SyncOrchestrator _syncOrchestrator = syncOrchestrator;
    private readonly HttpClient _httpClient = httpClient;
    private readonly ILogger<UpdateService> _logger = logger;
    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    private readonly UpdateOptions _options = options.Value;
    private readonly FileUnblockService _unblockService = unblockService;

    public async Task<ReleaseManifest?> CheckForUpdatesAsync(
        UpdateChannel channel,
        string? currentVersion,
        string? localInstallPath = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Checking for updates on channel {Channel}, current version: {Version}, local path: {LocalPath}",
            channel, currentVersion ?? "none", localInstallPath ?? "not provided");

        var latestManifest = await _manifestService.GetLatestManifestAsync(channel, cancellationToken);

        // With no installed version any manifest counts as an update, so a first install never
        // reaches the version comparison or the hash scan.
        if (currentVersion is null)
        {
            _logger.LogInformation("No current version installed, update available: {Version}",
                latestManifest.Version);
            return latestManifest;
        }

        // A newer version alone is not enough when a local install exists: the hash scan below can
        // still turn the result into null.
        if (IsNewerVersion(latestManifest.Version, currentVersion))
        {
            // Verify actual file hashes to distinguish version bumps from real changes
            if (localInstallPath is not null && Directory.Exists(localInstallPath))
            {
                _logger.LogInformation("Version is newer ({NewVersion} > {CurrentVersion}), verifying file hashes...",
                    latestManifest.Version, currentVersion);

                // If the scan fails, HasFileChangesAsync returns true, so a failed comparison
                // offers the update rather than hiding it; a cancelled scan throws.
                var hasChanges = await HasFileChangesAsync(latestManifest, localInstallPath, cancellationToken);

                if (!hasChanges)
                {
                    _logger.LogInformation("Version {NewVersion} has no file changes compared to local installation, no update needed",
                        latestManifest.Version);
                    return null;
                }

                _logger.LogInformation("Update available: {NewVersion} (current: {CurrentVersion}) with {FileCount} file changes",
                    latestManifest.Version, currentVersion, latestManifest.Files.Count);
            }
            else
            {
                // No local path provided, fall back to version-only check
                _logger.LogInformation("Update available: {NewVersion} (current: {CurrentVersion}) - hash verification skipped (no local path)",
                    latestManifest.Version, currentVersion);
            }

            return latestManifest;
        }

        // Equal and older remote versions both land here; a downgrade is never offered.
        _logger.LogInformation("Version check: Already on latest version: {Version}", currentVersion);

        return null;
    }

    public async Task<bool> ApplyUpdateAsync(
        ReleaseManifest manifest,
        string installPath,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Applying update {Version} (channel: {Channel}) to {InstallPath} with {MaxConcurrency} concurrent downloads",
            manifest.Version,
            manifest.Channel,
            installPath,
            _options.MaxConcurrentDownloads);

        // Every exception, including cancellation, is caught below and reported as a Failed
        // progress event with false, so callers never see a throw from this method.
        try
        {
            // Ensure install directory exists
            Directory.CreateDirectory(installPath);

            // Create source and destination for concurrent sync
            var httpSourceLogger = _loggerFactory.CreateLogger<HttpSyncSource>();
            // An unknown or unparsable manifest channel falls back to Public, which makes the HTTP
            // source use the unsigned files endpoint.
            var fileSystemDestLogger = _loggerFactory.CreateLogger<FileSystemSyncDestination>();

            // Parse channel from manifest
            var channel = Enum.TryParse<UpdateChannel>(manifest.Channel, ignoreCase: true, out var parsedChannel)
                ? parsedChannel
                : UpdateChannel.Public;

            var syncSource = new HttpSyncSource(
                _httpClient,
                httpSourceLogger,
                channel);

            // Create FileSystemSyncDestination with unblock service for automatic post-download unblocking
            var syncDestination = new FileSystemSyncDestination(
                installPath,
                _options.DownloadBufferSize,
                fileSystemDestLogger,
                _unblockService);

            // Configure SyncOrchestrator
            var syncOptions = new SyncOptions
            {
                MaxConcurrency = _options.MaxConcurrentDownloads,
                VerifyImmediately = _options.VerifyImmediately,
                BufferSize = _options.DownloadBufferSize,
                DeleteObsoleteFiles = false, // Don't delete files during update
                ProgressThrottleMs = 50,
                SkipDirectoryPreCreation = false,
                SortBySize = true
            };

            // Create progress reporter that maps SyncProgress to UpdateProgress
            var syncProgress = new Progress<SyncProgress>(p =>
                progress?.Report(MapToUpdateProgress(p)));

            // Execute synchronization with concurrent downloads
            var result = await _syncOrchestrator.SyncAsync(
                syncSource,
                syncDestination,
                manifest,
                manifest.Channel,
                syncOptions,
                syncProgress,
                cancellationToken);

            // Failure here returns before the unblock pass, so a partial download is left on disk
            // and never unblocked.
            if (!result.Success)
            {
                _logger.LogError("Update failed: {Error}", result.ErrorMessage);
                progress?.Report(new UpdateProgress
                {
                    Operation = UpdateOperation.Failed,
                    StatusMessage = result.ErrorMessage ?? "Update failed"
                });
                return false;
            }

            _logger.LogInformation(
                "Update completed: {Transferred} files transferred, {Skipped} skipped in {Elapsed:mm\\:ss}",
                result.FilesTransferred,
                result.FilesSkipped,
                result.Elapsed);

            // Unblock downloaded files to avoid Windows Mark-of-the-Web security issues
            _logger.LogInformation("Unblocking downloaded files to prevent Windows security issues");
            // FileSystemSyncDestination already unblocks .dll and .exe files as they are written;
            // this recursive pass covers every other file type and anything left in the folder
            // from earlier installs.
            progress?.Report(new UpdateProgress
            {
                Operation = UpdateOperation.ApplyingPatches,
                StatusMessage = "Unblocking files..."
            });

            var unblockedCount = await _unblockService.UnblockDirectoryAsync(
                installPath,
                recursive: true,
                cancellationToken: cancellationToken);

            _logger.LogInformation("Unblocked {Count} files", unblockedCount);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply update {Version}", manifest.Version);
            progress?.Report(new UpdateProgress
            {
                Operation = UpdateOperation.Failed,
                StatusMessage = $"Update failed: {ex.Message}"
            });
            return false;
        }
    }

    public async Task<bool> VerifyInstallationAsync(
        ReleaseManifest manifest,
        string installPath,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Verifying installation at {InstallPath}", installPath);

        var verificationLogger = _loggerFactory.CreateLogger<FileVerificationService>();
        var verificationService = new FileVerificationService(verificationLogger);

        // Stops at the first mismatch, so the warning names only one file; an empty manifest
        // verifies as true.
        foreach (var file in manifest.Files)
        {
            var filePath = Path.Combine(installPath, file.Path);
            var isValid = await verificationService.VerifyFileAsync(filePath, file.Sha256, cancellationToken);

            if (!isValid)
            {
                _logger.LogWarning("Verification failed for {FilePath}", file.Path);
                return false;
            }
        }

        _logger.LogInformation("Installation verified successfully");
        return true;
    }

    /// <summary>
    /// Maps SyncProgress to UpdateProgress for backward compatibility.
    /// </summary>
    private UpdateProgress MapToUpdateProgress(SyncProgress syncProgress)
    {
        // Verification is shown as DownloadingFiles and obsolete-file deletion as ApplyingPatches;
        // any operation added later falls back to CheckingForUpdates.
        var operation = syncProgress.Operation switch
        {
            SyncOperation.Initializing => UpdateOperation.CheckingForUpdates,
            SyncOperation.ScanningLocal => UpdateOperation.CheckingForUpdates,
            SyncOperation.ComparingManifests => UpdateOperation.CheckingForUpdates,
            SyncOperation.TransferringFiles => UpdateOperation.DownloadingFiles,
            SyncOperation.VerifyingFiles => UpdateOperation.DownloadingFiles,
            SyncOperation.DeletingObsoleteFiles => UpdateOperation.ApplyingPatches,
            SyncOperation.Completed => UpdateOperation.Completed,
            SyncOperation.Failed => UpdateOperation.Failed,
            _ => UpdateOperation.CheckingForUpdates
        };

        return new UpdateProgress
        {
            Operation = operation,
            StatusMessage = syncProgress.StatusMessage,
            FilesProcessed = syncProgress.FilesProcessed,
            TotalFiles = syncProgress.TotalFiles,
            BytesProcessed = syncProgress.BytesProcessed,
            TotalBytes = syncProgress.TotalBytes,
            CurrentFile = syncProgress.CurrentFile
        };
    }

    /// <summary>
    /// Checks if the new version string is actually newer than the current version.
    /// Supports both standard semantic versioning and timestamp-based versions.
    /// </summary>
    /// <param name="newVersion">The version from the manifest</param>
    /// <param name="currentVersion">The currently installed version</param>
    /// <returns>True if newVersion is newer than currentVersion</returns>
    private bool IsNewerVersion(string newVersion, string currentVersion)
    {
        // Try standard semantic version parsing first
        if (Version.TryParse(newVersion, out var newSemVer) &&
            Version.TryParse(currentVersion, out var currentSemVer))
        {
            // System.Version is tried first and needs both strings to parse. "1.2" against "1.2.0"
            // compares as older, because a missing build component counts as -1.
            return newSemVer > currentSemVer;
        }

        // Try timestamp-based version parsing (YYYY-MM-DD-HHmmss)
        if (TryParseTimestampVersion(newVersion, out var newTimestamp) &&
            TryParseTimestampVersion(currentVersion, out var currentTimestamp))
        {
            // A timestamp compares against another timestamp only; a mix of formats falls through
            // to the ordinal comparison.
            return newTimestamp > currentTimestamp;
        }

        // Fall back to string comparison (works for ISO-style dates too)
        return string.Compare(newVersion, currentVersion, StringComparison.Ordinal) > 0;
    }

    /// <summary>
    /// Parses a timestamp-based version string (YYYY-MM-DD-HHmmss) into a DateTime.
    /// </summary>
    /// <param name="version">The version string to parse</param>
    /// <param name="timestamp">The parsed timestamp</param>
    /// <returns>True if the version is a valid timestamp format</returns>
    private bool TryParseTimestampVersion(string version, out DateTime timestamp)
    {
        timestamp = DateTime.MinValue;

        if (string.IsNullOrEmpty(version))
        {
            return false;
        }

        // Expected format: YYYY-MM-DD-HHmmss (e.g., 2025-10-22-140130)
        var parts = version.Split('-');
        // "2025-10-22-140130" splits into four parts. A fifth dash-separated part rejects the
        // string.
        if (parts.Length != 4)
        {
            return false;
        }

        // Parse year
        if (!int.TryParse(parts[0], out var year) || year < 2000 || year > 2100)
        {
            return false;
        }

        // Parse month
        if (!int.TryParse(parts[1], out var month) || month < 1 || month > 12)
        {
            return false;
        }

        // Parse day
        if (!int.TryParse(parts[2], out var day) || day < 1 || day > 31)
        {
            return false;
        }

        // Parse time part (HHmmss)
        if (parts[3].Length != 6)
        {
            return false;
        }

        // The time part is HHmmss: "140130" gives 14, 01 and 30. int.TryParse accepts a leading
        // sign, so the explicit upper bounds do not stop every bad value.
        if (!int.TryParse(parts[3][..2], out var hour) || hour > 23)
        {
            return false;
        }

        if (!int.TryParse(parts[3].Substring(2, 2), out var minute) || minute > 59)
        {
            return false;
        }

        if (!int.TryParse(parts[3].Substring(4, 2), out var second) || second > 59)
        {
            return false;
        }

        // Day 31 passes the range check even in shorter months; the DateTime constructor throws
        // for dates like 2025-02-30, which is turned into false here.
        try
        {
            timestamp = new DateTime(year, month, day, hour, minute, second);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Verifies if the remote manifest has any file changes compared to local installation.
    /// Uses ManifestComparisonService and BuildLocalManifestAsync for simplified hash comparison.
    /// </summary>
    /// <param name="remoteManifest">The manifest from the server</param>
    /// <param name="localInstallPath">Path to the local installation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if there are file changes to download, false if local installation matches remote</returns>
    private async Task<bool> HasFileChangesAsync(
        ReleaseManifest remoteManifest,
        string localInstallPath,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Scanning local installation at {Path} for hash comparison", localInstallPath);

            // Build local manifest by scanning files at manifest paths
            var localManifest = await ManifestComparisonService.BuildLocalManifestAsync(
                remoteManifest.Files,
                file => Path.Combine(localInstallPath, file.Path),
                cancellationToken: cancellationToken);

            _logger.LogInformation("Scanned {LocalCount}/{TotalCount} local files",
                localManifest.Count, remoteManifest.Files.Count);

            // Compare manifests
            var comparison = ManifestComparisonService.CompareManifests(remoteManifest, localManifest);

            _logger.LogInformation("Manifest comparison: {ToSync} files to sync, {Unchanged} unchanged, {ToDelete} to delete",
                comparison.FilesToSync.Count, comparison.UnchangedCount, comparison.FilesToDelete.Count);

            // Only files to sync count; files the comparison would delete do not make an update
            // necessary.
            return comparison.FilesToSync.Count > 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Error during hash comparison, assuming update is needed");
            return true;
        }
    }
}
