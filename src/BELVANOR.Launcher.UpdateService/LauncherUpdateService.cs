/*
 * Checks a server for a newer launcher build and hands the replacement off to a separate bootstrap
 * program. CheckForLauncherUpdateAsync reads the running assembly's version through
 * GetCurrentVersion, fetches a JSON document keyed by the platform name from GetCurrentPlatform,
 * and returns the newer version string or null. ApplyLauncherUpdateAsync takes that string, makes
 * sure the bootstrap executable sits beside the launcher (downloading it if absent), starts it
 * with the launcher path and a download URL, and then ends the process. Both methods build their
 * endpoints from the injected HttpClient's BaseAddress, and the relative GetAsync call needs it to
 * be set.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using BELVANOR.Launcher.Core.Services;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Service for checking and applying launcher self-updates.
/// </summary>
public class LauncherUpdateService : ILauncherUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<LauncherUpdateService> _logger;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Initializes a new instance of the <see cref="LauncherUpdateService"/> class.
    /// </summary>
    /// <param name="httpClient">The HTTP client for API requests.</param>
    /// <param name="logger">The logger instance.</param>
    public LauncherUpdateService(HttpClient httpClient, ILogger<LauncherUpdateService> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public string GetCurrentVersion()
    {
        // Get version from assembly - use the entry assembly if available, otherwise this assembly
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        
        // Try to get InformationalVersion first (this is what we set in csproj)
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        
        // The informational string is returned as-is, including any pre-release or build suffix
        // such as "-dev+5466f91"; CheckForLauncherUpdateAsync strips those suffixes before
        // comparing.
        if (informationalVersion != null)
        {
            _logger.LogDebug("Current launcher version: {Version} (from assembly: {AssemblyName})", 
                informationalVersion, assembly.GetName().Name);
            return informationalVersion;
        }

        // Fallback to AssemblyVersion if InformationalVersion not available
        var version = assembly.GetName().Version?.ToString() ?? "0.0.0";
        // Reached only when no informational attribute exists; "0.0.0" is used when the assembly
        // has no version at all.
        _logger.LogDebug("Current launcher version: {Version} (from assembly: {AssemblyName})", 
            version, assembly.GetName().Name);
        return version;
    }

    /// <inheritdoc />
    public async Task<string?> CheckForLauncherUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var currentVersion = GetCurrentVersion();
            var platform = GetCurrentPlatform();

            _logger.LogInformation("Checking for launcher updates (current: {CurrentVersion}, platform: {Platform})", 
                currentVersion, platform);

            // Get version info from server (new structure)
            var relativePath = "api/launcher/version";
            _logger.LogInformation("Fetching version info from: {BaseUrl}/{Endpoint}", _httpClient.BaseAddress, relativePath);
            
            // A non-success status returns null rather than throwing, so an unreachable or
            // misconfigured server reads the same as "no update".
            var response = await _httpClient.GetAsync(relativePath, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to check for launcher updates: {StatusCode}", response.StatusCode);
                return null;
            }

            var jsonString = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogInformation("Received version info JSON (length: {Length})", jsonString.Length);

            // Expected shape is {"platforms": {"windows": {"version": "1.2.0"}, ...}}; each
            // missing level below logs a warning and returns null, and malformed JSON throws into
            // the catch block, which also returns null.
            var serverResponse = JsonSerializer.Deserialize<JsonElement>(jsonString, JsonOptions);

            // Parse the new versions.json structure
            if (!serverResponse.TryGetProperty("platforms", out var platforms))
            {
                _logger.LogWarning("Invalid version info response - missing 'platforms' property");
                return null;
            }

            if (!platforms.TryGetProperty(platform, out var platformInfo))
            {
                _logger.LogWarning("No version info available for platform: {Platform}", platform);
                return null;
            }

            if (!platformInfo.TryGetProperty("version", out var versionElement))
            {
                _logger.LogWarning("Platform info missing 'version' property");
                return null;
            }

            var latestVersion = versionElement.GetString();

            if (string.IsNullOrEmpty(latestVersion))
            {
                _logger.LogWarning("Latest version is null or empty");
                return null;
            }

            _logger.LogInformation("Latest launcher version: {LatestVersion}", latestVersion);

            // Simple version comparison (semantic versioning)
            // Strip build metadata (e.g., +5466f91) and pre-release labels (e.g., -dev) from versions
            // This handles cases like Version 1.1.3-dev+5466f91 vs 1.1.4
            var currentClean = currentVersion.Split('+')[0].Split('-')[0];
            // Trace: current "1.1.3-dev+5466f91" splits on '+' to "1.1.3-dev", then on '-' to
            // "1.1.3"; latest "1.1.4" is unchanged, so 1.1.4 > 1.1.3 and an update is reported.
            // Because suffixes are dropped, "1.1.3-dev" and "1.1.3" compare as equal.
            var latestClean = latestVersion.Split('+')[0].Split('-')[0];
            
            // Version.TryParse needs two to four numeric components, so a bare "2" or a leading
            // "v" fails and the check returns null.
            if (!Version.TryParse(currentClean, out var currentVer))
            {
                _logger.LogWarning("Failed to parse current version: {Version} (cleaned: {Cleaned})", currentVersion, currentClean);
                return null;
            }

            if (!Version.TryParse(latestClean, out var latestVer))
            {
                _logger.LogWarning("Failed to parse latest version: {Version} (cleaned: {Cleaned})", latestVersion, latestClean);
                return null;
            }

            var comparison = latestVer.CompareTo(currentVer);
            
            if (comparison > 0)
            {
                _logger.LogInformation("Launcher update available: {CurrentVersion} -> {LatestVersion}", 
                    currentVersion, latestVersion);
                // The raw server string, suffixes included, is returned and is what
                // ApplyLauncherUpdateAsync later receives.
                return latestVersion;
            }
            
            if (comparison == 0)
            {
                _logger.LogInformation("Launcher is up to date: {Version}", currentVersion);
            }
            else
            {
                _logger.LogInformation("Current launcher version {CurrentVersion} is newer than server version {LatestVersion} (dev build?)", 
                    currentVersion, latestVersion);
            }
            
            // Null covers equal, older and every failure path alike, so callers cannot tell "up to
            // date" from "check failed".
            return null;
        }
        catch (Exception ex)
        {
            // Network errors, JSON errors, a cancelled token and GetCurrentPlatform's
            // PlatformNotSupportedException all end here as null.
            _logger.LogError(ex, "Error checking for launcher updates");
            return null;
        }
    }

    /// <inheritdoc />
    public async Task ApplyLauncherUpdateAsync(string newVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            var platform = GetCurrentPlatform();

            // Get current launcher info
            var launcherPath = Environment.ProcessPath;
            // Environment.ProcessPath can be null, and both the bootstrap location and its first
            // argument depend on this path.
            if (string.IsNullOrEmpty(launcherPath))
            {
                throw new InvalidOperationException("Could not determine launcher executable path");
            }

            var launcherDir = Path.GetDirectoryName(launcherPath);
            if (string.IsNullOrEmpty(launcherDir))
            {
                throw new InvalidOperationException("Could not determine launcher directory");
            }

            var bootstrapExeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "BELVANOR.Launcher.Bootstrap.exe"
                : "BELVANOR.Launcher.Bootstrap";
            
            // The bootstrap is always looked for in the same directory as the running launcher.
            var bootstrapPath = Path.Combine(launcherDir, bootstrapExeName);

            // Download bootstrap if it doesn't exist
            if (!File.Exists(bootstrapPath))
            {
                _logger.LogInformation("Bootstrap updater not found locally, downloading from server...");
                
                // Use new file endpoint for bootstrap
                var bootstrapUrl = $"{_httpClient.BaseAddress}api/launcher/{platform}/files/{bootstrapExeName}";
                _logger.LogInformation("Downloading bootstrap from: {BootstrapUrl}", bootstrapUrl);
                
                // ResponseHeadersRead lets the body be streamed to disk rather than buffered in
                // memory first.
                using var response = await _httpClient.GetAsync(bootstrapUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Failed to download bootstrap updater: {response.StatusCode}");
                }

                // Downloading to a ".tmp" file and then moving it with overwrite means an
                // interrupted download never leaves a partial file under the bootstrap name, so
                // the File.Exists check above will not accept a broken copy later.
                var tempPath = bootstrapPath + ".tmp";
                
                await using (var fileStream = File.Create(tempPath))
                await using (var downloadStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                {
                    await downloadStream.CopyToAsync(fileStream, cancellationToken);
                }

                File.Move(tempPath, bootstrapPath, true);

                // Make executable on Unix-like systems
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // ArgumentList passes each argument separately, so spaces in the path are not
                    // split; waiting for chmod ensures the file is executable before the bootstrap
                    // is started below.
                    var chmodInfo = new ProcessStartInfo("chmod") { ArgumentList = { "+x", bootstrapPath } };
                    Process.Start(chmodInfo)?.WaitForExit();
                }

                _logger.LogInformation("Bootstrap updater downloaded successfully to: {BootstrapPath}", bootstrapPath);
            }

            var launcherExeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "BELVANOR.Launcher.exe"
                : "BELVANOR.Launcher";

            // Construct file download URL using new file endpoint
            var downloadUrl = $"{_httpClient.BaseAddress}api/launcher/{platform}/files/{launcherExeName}";

            // newVersion is only logged; the download URL names the platform and file, not a
            // version.
            _logger.LogInformation("Starting launcher update: {NewVersion}", newVersion);
            _logger.LogInformation("Bootstrap: {BootstrapPath}", bootstrapPath);
            _logger.LogInformation("Download URL: {DownloadUrl}", downloadUrl);

            // Start bootstrap updater
            var startInfo = new ProcessStartInfo
            {
                FileName = bootstrapPath,
                Arguments = $"\"{launcherPath}\" \"{downloadUrl}\"",
                UseShellExecute = true,
                WorkingDirectory = launcherDir
            };

            // The bootstrap receives two quoted arguments: the path of the running launcher and
            // the URL of its replacement.
            Process.Start(startInfo);

            // After the short delay, Environment.Exit(0) terminates the process, so on success
            // this task never completes and nothing in the caller runs afterwards.
            _logger.LogInformation("Bootstrap started, exiting launcher");

            // Give the bootstrap a moment to start
            await Task.Delay(100, cancellationToken);

            // Exit the launcher immediately without waiting
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Unlike the check method, failures here are logged and rethrown, so callers must
            // handle exceptions; a cancellation during the final delay also lands here after the
            // bootstrap has already been started.
            _logger.LogError(ex, "Failed to apply launcher update");
            throw;
        }
    }

    /// <summary>
    /// Gets the current platform identifier.
    /// </summary>
    /// <returns>Platform identifier (windows|linux|macos).</returns>
    private static string GetCurrentPlatform()
    {
        // These names are used both as keys under "platforms" in the server JSON and as path
        // segments in the file URLs, so they must match the server's layout.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "windows";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "linux";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return "macos";
        }

        // Any other OS throws; CheckForLauncherUpdateAsync turns this into null, while
        // ApplyLauncherUpdateAsync rethrows it.
        throw new PlatformNotSupportedException("Unsupported platform");
    }
}
