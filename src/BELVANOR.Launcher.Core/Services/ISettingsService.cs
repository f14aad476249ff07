using BELVANOR.Launcher.Core.Configuration;

namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Interface for managing launcher settings persistence.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Gets the current settings.
    /// </summary>
    /// <returns>The current launcher settings.</returns>
    Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the current settings.
    /// </summary>
    /// <param name="settings">The settings to save.</param>
    Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the path to the settings file.
    /// </summary>
    string SettingsFilePath { get; }
}
