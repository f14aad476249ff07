using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.Extensions.Logging;
using BELVANOR.Contracts.Auth;
using BELVANOR.Launcher.Core.Configuration;

namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Discord OAuth 2.0 authentication service implementation using browser-based auth with loopback redirect.
/// </summary>
/// <remarks>
/// Implementation:
/// - Uses HttpListener on localhost:5555 to receive OAuth callback
/// - Opens system browser for Discord authorization page
/// - Exchanges authorization code for access token via Update Server API
/// - Persists tokens in launcher settings and restores them on startup
/// </remarks>
public sealed class DiscordAuthService : IDiscordAuthService, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<DiscordAuthService> _logger;
    private HttpListener? _httpListener;

    /// <summary>
    /// Sent as-is in the authorize URL; it is not escaped.
    /// </summary>
    private const string ClientId = "YOUR_DISCORD_CLIENT_ID";
    /// <summary>
    /// The listener prefix and the redirect_uri sent to both Discord and the update server come
    /// from this one value, so they must stay identical for the code exchange.
    /// </summary>
    private const string RedirectUri = "http://localhost:5555/callback";

    private string? _accessToken;
    private DiscordUserInfo? _currentUser;
    /// <summary>
    /// Started in the constructor and never awaited there; faults are caught and logged inside
    /// RestoreAuthenticationAsync, so this task always completes successfully.
    /// </summary>
    private readonly Task _initializationTask;

    /// <summary>
    /// Gets the currently authenticated user information.
    /// </summary>
    public DiscordUserInfo? CurrentUser => _currentUser;

    /// <summary>
    /// Gets the current Bearer token for API authentication.
    /// </summary>
    public string? AccessToken => _accessToken;

    /// <summary>
    /// Gets whether a user is currently authenticated.
    /// </summary>
    public bool IsAuthenticated => _currentUser != null && !string.IsNullOrEmpty(_accessToken);

    /// <summary>
    /// Gets the initialization task that completes when authentication state has been restored from settings.
    /// </summary>
    public Task InitializationTask => _initializationTask;

    /// <summary>
    /// Event raised when authentication state changes (login/logout).
    /// </summary>
    public event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscordAuthService"/> class.
    /// </summary>
    /// <param name="httpClient">HTTP client for Update Server API calls.</param>
    /// <param name="settingsService">Settings service for token persistence.</param>
    /// <param name="logger">Logger for diagnostics and error reporting.</param>
    public DiscordAuthService(
        HttpClient httpClient,
        ISettingsService settingsService,
        ILogger<DiscordAuthService> logger)
    {
        _httpClient = httpClient;
        _settingsService = settingsService;
        _logger = logger;

        _logger.LogInformation("DiscordAuthService singleton instance created, starting authentication restoration");
        // Restoration runs concurrently with the rest of startup; the token is not usable until
        // this task finishes.
        _initializationTask = RestoreAuthenticationAsync();
    }

    /// <summary>
    /// Initiates Discord OAuth 2.0 authentication flow using browser + loopback.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>
    /// Task containing auth response with user info and access token.
    /// </returns>
    /// <exception cref="HttpRequestException">Thrown when Discord OAuth or Update Server communication fails.</exception>
    /// <exception cref="OperationCanceledException">Thrown when cancellation is requested.</exception>
    public async Task<DiscordAuthResponse> AuthenticateAsync(
        CancellationToken cancellationToken = default)
    {
        // Generate random state for CSRF protection
        var state = GenerateRandomState();

        // Build Discord authorization URL
        var scopes = new[] { "identify", "guilds.members.read" };
        // Scope values are joined with spaces and then escaped, so they arrive as a single
        // space-separated scope parameter as OAuth expects.
        var authUrl = $"https://discord.com/oauth2/authorize?" +
                      $"client_id={ClientId}&" +
                      $"redirect_uri={Uri.EscapeDataString(RedirectUri)}&" +
                      $"response_type=code&" +
                      $"scope={Uri.EscapeDataString(string.Join(" ", scopes))}&" +
                      $"state={Uri.EscapeDataString(state)}";

        // Start HTTP listener and wait for callback
        var code = await StartOAuthCallbackListenerAsync(authUrl, state, cancellationToken);

        // Exchange code for access token via our Update Server
        var settings = await _settingsService.LoadAsync(cancellationToken);
        // The code is exchanged by the update server rather than by this process, so no client
        // secret is needed here.
        var response = await _httpClient.PostAsJsonAsync(
            $"{settings.UpdateServerUrl}/api/auth/discord/callback",
            new DiscordAuthRequest
            {
                Code = code,
                RedirectUri = RedirectUri
            },
            cancellationToken);

        // Throws HttpRequestException on any non-success status, before any state is changed, so a
        // failed exchange keeps the previous sign-in.
        response.EnsureSuccessStatusCode();

        var authResponse = await response.Content
            .ReadFromJsonAsync<DiscordAuthResponse>(cancellationToken);

        if (authResponse is null)
        {
            throw new InvalidOperationException("Failed to deserialize auth response");
        }

        // Store auth state
        _accessToken = authResponse.AccessToken;
        // Both values are set before persistence, so IsAuthenticated is already true if saving the
        // settings fails.
        _currentUser = authResponse.User;

        // Persist tokens
        await StoreTokensAsync(authResponse);

        // Raise event
        AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
        {
            IsAuthenticated = true,
            User = authResponse.User
        });

        return authResponse;
    }

    /// <summary>
    /// Validates the cached access token with UpdateServer.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>
    /// Task containing auth response if token is valid, null if invalid or no token cached.
    /// </returns>
    public async Task<DiscordAuthResponse?> ValidateTokenAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns without a network call when no token is held, e.g. before restoration finishes
        // or after sign-out.
        if (string.IsNullOrEmpty(_accessToken))
            return null;

        var settings = await _settingsService.LoadAsync(cancellationToken);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{settings.UpdateServerUrl}/api/auth/validate");
            // Sets the header itself instead of relying on AuthenticationHandler, so this check
            // does not depend on how the client was built.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

            var response = await _httpClient.SendAsync(request, cancellationToken);

            // Any non-success status gives null and leaves the in-memory token as it was.
            if (!response.IsSuccessStatusCode)
            {
                // Token invalid or expired
                return null;
            }

            var authResponse = await response.Content
                .ReadFromJsonAsync<DiscordAuthResponse>(cancellationToken);

            if (authResponse is not null)
            {
                // The server's answer replaces the cached token and user, so a token issued again
                // is picked up here.
                _accessToken = authResponse.AccessToken;
                _currentUser = authResponse.User;

                // Update stored tokens
                await StoreTokensAsync(authResponse);
            }

            // No AuthenticationStateChanged event is raised here even when the user changes.
            return authResponse;
        }
        catch
        {
            // Token validation failed (network error, server down, etc.)
            // Return null to allow offline mode
            return null;
        }
    }

    /// <summary>
    /// Signs out the current user and clears cached credentials.
    /// </summary>
    public async Task SignOutAsync()
    {
        // Memory is cleared before the settings are, so requests made while saving already go out
        // without a token.
        _accessToken = null;
        _currentUser = null;

        await ClearStoredTokensAsync();

        // Raise event
        AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
        {
            IsAuthenticated = false,
            User = null
        });
    }

    /// <summary>
    /// Starts HTTP listener on localhost:5555 and waits for OAuth callback.
    /// </summary>
    private async Task<string> StartOAuthCallbackListenerAsync(string authUrl, string expectedState, CancellationToken cancellationToken)
    {
        // A new listener on every attempt; the field keeps only the latest one so Dispose can stop
        // it.
        _httpListener = new HttpListener();
        _httpListener.Prefixes.Add(RedirectUri.TrimEnd('/') + "/");
        // Throws if port 5555 is already in use, before the browser opens.
        _httpListener.Start();

        // Wait for callback
        try
        {
            // Open browser; if it cannot be opened, the listener is still closed in finally.
            OpenBrowser(authUrl);

            // Takes the first request that arrives; a cancel ends the wait, and finally releases
            // the port.
            var context = await _httpListener.GetContextAsync().WaitAsync(cancellationToken);
            var query = context.Request.Url?.Query;

            // A request with no query string counts as a failed sign-in, and the listener is still
            // closed in finally.
            if (string.IsNullOrEmpty(query))
                throw new InvalidOperationException("No query parameters in callback");

            var queryParams = HttpUtility.ParseQueryString(query);
            var code = queryParams["code"];
            var state = queryParams["state"];
            var error = queryParams["error"];

            // Send response to browser
            var responseString = error != null
                ? $"<html><body><h1>Authentication Failed</h1><p>{HttpUtility.HtmlEncode(error)}</p></body></html>"
                : "<html><body><h1>Authentication Successful</h1><p>You can close this window.</p></body></html>";

            // The browser gets its page before the result is checked, so it always shows a reply,
            // even when the sign-in then fails.
            var buffer = Encoding.UTF8.GetBytes(responseString);
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();

            if (!string.IsNullOrEmpty(error))
                throw new InvalidOperationException($"OAuth error: {error}");

            // The state must be exactly what this attempt sent; a missing state parameter is null
            // and also fails.
            if (state != expectedState)
                throw new InvalidOperationException("State mismatch - possible CSRF attack");

            if (string.IsNullOrEmpty(code))
                throw new InvalidOperationException("No authorization code received");

            return code;
        }
        finally
        {
            // Always stopped, so the port is released after each attempt whether it succeeded or
            // failed.
            _httpListener.Stop();
            _httpListener.Close();
        }
    }

    private static string GenerateRandomState()
    {
        // 32 random bytes become a 44-character Base64 string, escaped in the authorize URL
        // because it may contain '+', '/' or '='.
        var bytes = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    private static void OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the OS open the URL in the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // Fallback for Windows
            if (OperatingSystem.IsWindows())
            {
                // The empty "" is the window title argument of start; without it the quoted URL
                // would be taken as the title.
                Process.Start(new ProcessStartInfo("cmd", $"/c start \"\" \"{url}\"") { CreateNoWindow = true });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start("xdg-open", url);
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", url);
            }
        }
    }

    private async Task StoreTokensAsync(DiscordAuthResponse response)
    {
        var settings = await _settingsService.LoadAsync();
        settings.DiscordAccessToken = response.AccessToken;
        // Assumes the response carries a user; a null User throws here after the in-memory state
        // has already been set.
        settings.DiscordUserId = response.User.Id;
        settings.DiscordUsername = response.User.Username;
        settings.DiscordTokenExpiresAt = response.ExpiresAt;
        settings.DiscordAccessibleChannels = response.AllowedChannels;
        await _settingsService.SaveAsync(settings);
    }

    private async Task ClearStoredTokensAsync()
    {
        // Loads before writing, so the other settings are kept and only the Discord fields are
        // cleared.
        var settings = await _settingsService.LoadAsync();
        settings.DiscordAccessToken = null;
        settings.DiscordUserId = null;
        settings.DiscordUsername = null;
        settings.DiscordTokenExpiresAt = null;
        settings.DiscordAccessibleChannels = null;
        await _settingsService.SaveAsync(settings);
    }

    /// <summary>
    /// Restores authentication state from persisted settings on service creation.
    /// </summary>
    private async Task RestoreAuthenticationAsync()
    {
        try
        {
            _logger.LogDebug("Starting authentication restoration from settings");
            var settings = await _settingsService.LoadAsync();

            // Both the token and the username are needed; a token with no username is treated as
            // signed out and is left in storage.
            if (string.IsNullOrEmpty(settings.DiscordAccessToken) || string.IsNullOrEmpty(settings.DiscordUsername))
            {
                _logger.LogInformation("No stored authentication found (AccessToken={HasToken}, Username={HasUsername})",
                    !string.IsNullOrEmpty(settings.DiscordAccessToken),
                    !string.IsNullOrEmpty(settings.DiscordUsername));
                return;
            }

            // A missing expiry is treated as never expiring; an expired token is also removed from
            // storage.
            if (settings.DiscordTokenExpiresAt.HasValue && settings.DiscordTokenExpiresAt.Value <= DateTime.UtcNow)
            {
                _logger.LogWarning("Stored token expired at {ExpiryTime}, clearing tokens", settings.DiscordTokenExpiresAt.Value);
                await ClearStoredTokensAsync();
                return;
            }

            _accessToken = settings.DiscordAccessToken;
            // Rebuilt from settings only; discriminator, avatar and roles are placeholders until
            // ValidateTokenAsync fetches the real user.
            _currentUser = new DiscordUserInfo
            {
                Id = settings.DiscordUserId ?? string.Empty,
                Username = settings.DiscordUsername ?? "Unknown",
                Discriminator = "0",
                Avatar = null,
                RoleIds = Array.Empty<ulong>()
            };

            _logger.LogInformation("Authentication restored successfully for user {Username} (expires: {Expiry})",
                _currentUser.Username,
                settings.DiscordTokenExpiresAt?.ToString() ?? "never");

            // Raised during construction, usually before anyone has subscribed; callers should
            // read IsAuthenticated after awaiting InitializationTask.
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = true,
                User = _currentUser
            });
        }
        catch (Exception ex)
        {
            // Any failure leaves the service signed out, and the task still completes normally.
            _logger.LogError(ex, "Failed to restore authentication state");
        }
    }

    public void Dispose()
    {
        // Each sign-in attempt already closes its listener, and Stop throws on a closed one.
        if (_httpListener?.IsListening == true)
            _httpListener.Stop();
        _httpListener?.Close();
    }
}

/// <summary>
/// Event args for authentication state changes.
/// </summary>
public sealed class AuthenticationStateChangedEventArgs : EventArgs
{
    public bool IsAuthenticated { get; init; }
    public DiscordUserInfo? User { get; init; }
}
