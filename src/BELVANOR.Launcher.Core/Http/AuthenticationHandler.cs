using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using BELVANOR.Launcher.Core.Services;

namespace BELVANOR.Launcher.Core.Http;

/// <summary>
/// HTTP message handler that automatically injects Discord Bearer tokens into HTTP requests.
/// </summary>
/// <remarks>
/// This handler implements the DelegatingHandler pattern to intercept HTTP requests pipeline
/// and add the Authorization header. All HttpClient instances configured with this handler
/// will automatically authenticate with the UpdateServer.
/// </remarks>
public class AuthenticationHandler : DelegatingHandler
{
    private readonly IDiscordAuthService _authService;
    private readonly ILogger<AuthenticationHandler> _logger;

    public AuthenticationHandler(
        IDiscordAuthService authService,
        ILogger<AuthenticationHandler> logger)
    {
        _authService = authService;
        _logger = logger;
    }

    /// <summary>
    /// Intercepts HTTP requests to add authentication headers and log auth failures.
    /// </summary>
    /// <param name="request">The HTTP request message to process.</param>
    /// <param name="cancellationToken">Cancellation token for the async operation.</param>
    /// <returns>The HTTP response message from the server.</returns>
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Wait for authentication state to be restored from settings
        if (_authService != null)
        {
            // Every request waits for restoration, so the first call at startup already carries
            // the stored token.
            await _authService.InitializationTask;
            _logger.LogDebug("Auth service initialized. IsAuthenticated={IsAuthenticated}, HasAccessToken={HasToken}",
                _authService.IsAuthenticated,
                !string.IsNullOrEmpty(_authService.AccessToken));
        }

        // Add Bearer token to all requests if user is authenticated
        if (_authService?.IsAuthenticated == true && !string.IsNullOrEmpty(_authService.AccessToken))
        {
            _logger.LogDebug("Adding Authorization header");
            // Overwrites any Authorization header the caller set.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.AccessToken);
        }
        else
        {
            _logger.LogDebug("Not adding Authorization header. IsAuthenticated={IsAuth}, AccessToken={HasToken}",
                _authService?.IsAuthenticated,
                _authService != null && !string.IsNullOrEmpty(_authService.AccessToken));
        }

        // Send the request to the next handler in the pipeline
        var response = await base.SendAsync(request, cancellationToken);

        // Handle 401 Unauthorized - token expired or invalid
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Only logged; the token is not cleared and the 401 response is still returned to the
            // caller.
            _logger.LogWarning("Received 401 Unauthorized. User must re-authenticate.");
        }

        return response;
    }
}
