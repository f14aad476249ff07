using BELVANOR.Contracts.Auth;

namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Service for Discord OAuth 2.0 authentication and token management.
/// </summary>
public interface IDiscordAuthService
{
    /// <summary>
    /// Initiates Discord OAuth 2.0 authentication flow using browser + loopback.
    /// Opens system browser, starts local HTTP server on port 5555, and waits for callback.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>
    /// Task containing auth response with user info, access token, and allowed channels.
    /// </returns>
    Task<DiscordAuthResponse> AuthenticateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates the cached access token with UpdateServer.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>
    /// Task containing auth response if token is valid, null if invalid or no token cached.
    /// </returns>
    Task<DiscordAuthResponse?> ValidateTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs out the current user and clears cached credentials.
    /// </summary>
    Task SignOutAsync();

    /// <summary>
    /// Gets the currently authenticated user information.
    /// Null if not authenticated.
    /// </summary>
    DiscordUserInfo? CurrentUser { get; }

    /// <summary>
    /// Gets the current Bearer token for API authentication.
    /// Null if not authenticated.
    /// </summary>
    string? AccessToken { get; }

    /// <summary>
    /// Gets whether a user is currently authenticated.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Event raised when authentication state changes (login/logout).
    /// </summary>
    event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;

    /// <summary>
    /// Gets the initialization task that completes when authentication state has been restored from settings.
    /// Other services should await this before accessing AccessToken or IsAuthenticated.
    /// </summary>
    Task InitializationTask { get; }
}
