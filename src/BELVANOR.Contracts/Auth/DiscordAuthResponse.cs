using System;

namespace BELVANOR.Contracts.Auth;

/// <summary>
/// Response containing JWT token and available channels
/// </summary>
public sealed record DiscordAuthResponse
{
    /// <summary>
    /// JWT access token to be used for authenticated API requests
    /// </summary>
    public required string AccessToken { get; init; }

    /// <summary>
    /// Refresh token for obtaining new access tokens
    /// </summary>
    public required string RefreshToken { get; init; }

    /// <summary>
    /// When the access token expires
    /// </summary>
    public required DateTime ExpiresAt { get; init; }

    /// <summary>
    /// Discord user information
    /// </summary>
    public required DiscordUserInfo User { get; init; }

    /// <summary>
    /// Channels the user has access to (based on their Discord roles)
    /// </summary>
    public required UpdateChannel[] AllowedChannels { get; init; }
}
