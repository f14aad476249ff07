using BELVANOR.Contracts;

namespace BELVANOR.Launcher.Core.State;

/// <summary>
/// Event arguments for when Discord authentication state changes.
/// </summary>
public class DiscordStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets whether user is authenticated with Discord.
    /// </summary>
    public bool IsAuthenticated { get; }

    /// <summary>
    /// Gets the authenticated Discord username (null if not authenticated).
    /// </summary>
    public string? Username { get; }

    /// <summary>
    /// Gets the channels user has permission to access (based on Discord roles).
    /// </summary>
    public UpdateChannel[] AvailableChannels { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscordStateChangedEventArgs"/> class.
    /// </summary>
    /// <param name="isAuthenticated">Discord authentication status.</param>
    /// <param name="username">Authenticated username (null if not authenticated).</param>
    /// <param name="availableChannels">Channels user has permission to access.</param>
    public DiscordStateChangedEventArgs(bool isAuthenticated, string? username, UpdateChannel[] availableChannels)
    {
        // The array reference is stored as given; handlers share it with ApplicationStateService.
        IsAuthenticated = isAuthenticated;
        Username = username;
        AvailableChannels = availableChannels;
    }
}
