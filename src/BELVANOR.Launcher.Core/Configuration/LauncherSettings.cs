using BELVANOR.Contracts;

namespace BELVANOR.Launcher.Core.Configuration;

/// <summary>
/// Represents launcher configuration settings.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>
    /// Game installation directory path. Null if not configured.
    /// </summary>
    public string? GamePath { get; set; }

    /// <summary>
    /// Mod cache directory path (legacy - kept for backward compatibility).
    /// Null if not configured.
    /// </summary>
    public string? ModPath { get; set; }

    /// <summary>
    /// Update server URL. Default: "https://updates.launcher.example"
    /// </summary>
    public string UpdateServerUrl { get; set; } = "https://updates.launcher.example";

    /// <summary>
    /// Currently selected update channel. Default: Public
    /// </summary>
    public UpdateChannel Channel { get; set; } = UpdateChannel.Public;

    /// <summary>
    /// Channel storage directory path where updates are downloaded and extracted.
    /// Default: Documents\BELVANOR\Channels
    /// </summary>
    public string ChannelStoragePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "BELVANOR",
        "Channels");

    /// <summary>
    /// Currently active channel.
    /// Default: Public
    /// </summary>
    public UpdateChannel ActiveChannel { get; set; } = UpdateChannel.Public;

    /// <summary>
    /// Discord OAuth2 access token for API authentication.
    /// Null if not authenticated.
    /// </summary>
    public string? DiscordAccessToken { get; set; }

    /// <summary>
    /// Authenticated Discord user ID.
    /// Null if not authenticated.
    /// </summary>
    public string? DiscordUserId { get; set; }

    /// <summary>
    /// Authenticated Discord username.
    /// Null if not authenticated.
    /// </summary>
    public string? DiscordUsername { get; set; }

    /// <summary>
    /// Discord access token expiration timestamp.
    /// Null if token doesn't expire or not authenticated.
    /// </summary>
    public DateTime? DiscordTokenExpiresAt { get; set; }

    /// <summary>
    /// Update channels user has permission to access based on Discord roles.
    /// Null if not authenticated.
    /// </summary>
    public UpdateChannel[]? DiscordAccessibleChannels { get; set; }

    /// <summary>
    /// Legacy authentication token (kept for backward compatibility).
    /// Null if not authenticated.
    /// </summary>
    public string? AuthToken { get; set; }

    /// <summary>
    /// Automatically download and apply updates when available.
    /// Default: false (user must approve updates)
    /// </summary>
    public bool AutoApplyUpdates { get; set; }

    /// <summary>
    /// Check for updates on launcher startup.
    /// Default: true
    /// </summary>
    public bool CheckUpdatesOnStartup { get; set; } = true;

    /// <summary>
    /// Currently installed version manifest ID. Null if no version installed.
    /// </summary>
    public string? InstalledVersion { get; set; }
}
