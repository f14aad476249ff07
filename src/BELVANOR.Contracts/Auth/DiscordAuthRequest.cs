namespace BELVANOR.Contracts.Auth;

/// <summary>
/// Request body for Discord OAuth token exchange
/// </summary>
public sealed record DiscordAuthRequest
{
    /// <summary>
    /// OAuth authorization code from Discord
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// Redirect URI used in the OAuth flow (must match exactly)
    /// </summary>
    public required string RedirectUri { get; init; }
}
