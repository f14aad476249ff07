/*
 * Loads and saves launcher settings as camelCase, indented JSON in a BELVANOR folder under the
 * user's application-data directory. The last loaded or saved object is kept in memory for five
 * minutes. One semaphore serializes LoadAsync and SaveAsync, so the cache and the file are never
 * used by two of these calls at once. Callers get deep copies made by a JSON round trip, so
 * editing a returned object changes neither the cache nor the file until it is passed to
 * SaveAsync.
 */
using System.Text.Json;
using BELVANOR.Launcher.Core.Configuration;
using BELVANOR.Launcher.Core.Services;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// File-based settings persistence with JSON serialization and caching.
/// </summary>
public sealed class SettingsService : ISettingsService, IDisposable
{
    private readonly ILogger<SettingsService> _logger;
    private readonly string _settingsFilePath;
    /// <summary>
    /// Used for the file and for cloning alike, so the in-memory copy goes through the same
    /// serialization as the saved file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Caching fields
    private LauncherSettings? _cachedSettings;
    /// <summary>
    /// MinValue makes the first LoadAsync treat the cache as expired and read the file.
    /// </summary>
    private DateTime _cacheExpiry = DateTime.MinValue;
    private readonly TimeSpan _cacheDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A count of one makes this a lock that can be held across awaits; each acquire is released in
    /// a finally block.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);
    private bool _disposed;

    public SettingsService(ILogger<SettingsService> logger)
    {
        _logger = logger;

        // Use standard AppData location for launcher settings
        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BELVANOR");
        // Creates the folder if it is absent and does nothing if it exists, so SaveAsync can write
        // without checking.
        Directory.CreateDirectory(appDataDir);

        _settingsFilePath = Path.Combine(appDataDir, "launcher-settings.json");
        _logger.LogDebug("Settings path: {SettingsPath}", _settingsFilePath);
    }

    /// <summary>
    /// Gets the full path to the settings file.
    /// </summary>
    public string SettingsFilePath => _settingsFilePath;

    public async Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _cacheLock.WaitAsync(cancellationToken);
        try
        {
            // Check cache validity
            if (_cachedSettings is not null && DateTime.UtcNow < _cacheExpiry)
            {
                _logger.LogDebug("Returning cached settings (expires in {Seconds}s)",
                    (_cacheExpiry - DateTime.UtcNow).TotalSeconds);
                // A hit returns a copy without extending the expiry, so five minutes after the
                // last file read or save the next call rereads the file.
                return CloneSettings(_cachedSettings);
            }

            // Cache miss or expired - load from file
            if (!File.Exists(_settingsFilePath))
            {
                _logger.LogInformation("Settings file not found, returning defaults");
                // A missing file yields defaults that are cached like a real load, so a file
                // created by another process within the next five minutes is not seen until the
                // cache expires.
                _cachedSettings = new LauncherSettings();
                _cacheExpiry = DateTime.UtcNow.Add(_cacheDuration);
                return CloneSettings(_cachedSettings);
            }

            var json = await File.ReadAllTextAsync(_settingsFilePath, cancellationToken);
            // Deserialize returns null when the file holds the JSON literal null; malformed JSON
            // throws and falls to the catch below.
            _cachedSettings = JsonSerializer.Deserialize<LauncherSettings>(json, JsonOptions);

            if (_cachedSettings is null)
            {
                _logger.LogWarning("Failed to deserialize settings, returning defaults");
                _cachedSettings = new LauncherSettings();
            }

            _cacheExpiry = DateTime.UtcNow.Add(_cacheDuration);
            _logger.LogInformation("Settings loaded and cached from {Path}: GamePath={GamePath}, Channel={Channel}, InstalledVersion={Version}, ChannelStoragePath={ChannelPath}",
                _settingsFilePath, _cachedSettings.GamePath ?? "NULL", _cachedSettings.Channel, _cachedSettings.InstalledVersion ?? "NULL", _cachedSettings.ChannelStoragePath);

            return CloneSettings(_cachedSettings);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Defaults stand in for this call only; they are not cached, so the next load reads
            // the file again. A cancelled load throws.
            _logger.LogError(ex, "Failed to load settings from {Path}, returning defaults", _settingsFilePath);
            return new LauncherSettings();
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    /// <summary>
    /// Creates a deep clone of settings to prevent mutation of cached instance.
    /// </summary>
    private static LauncherSettings CloneSettings(LauncherSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        return JsonSerializer.Deserialize<LauncherSettings>(json, JsonOptions) ?? new LauncherSettings();
    }

    public async Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
    {
        await _cacheLock.WaitAsync(cancellationToken);
        try
        {
            // The file is written before the cache changes, so if writing throws, the cache keeps
            // the previous settings and the exception reaches the caller after logging.
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            await File.WriteAllTextAsync(_settingsFilePath, json, cancellationToken);

            // Update cache after successful save
            _cachedSettings = CloneSettings(settings);
            // The cache holds a clone of the argument, so later edits to the caller's object do
            // not leak into LoadAsync; the expiry restarts five minutes from the save.
            _cacheExpiry = DateTime.UtcNow.Add(_cacheDuration);

            _logger.LogInformation("Settings saved successfully to {Path}", _settingsFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings to {Path}", _settingsFilePath);
            throw;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    /// <summary>
    /// Disposes resources used by the settings service.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // After disposal the semaphore can no longer be awaited, so LoadAsync and SaveAsync
            // throw ObjectDisposedException; the flag makes repeated Dispose calls do nothing.
            _cacheLock?.Dispose();
            _disposed = true;
        }
    }
}
