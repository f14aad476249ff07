namespace BELVANOR.Contracts.Auth;

/// <summary>
/// Request body for refreshing an access token
/// </summary>
public sealed record RefreshTokenRequest
{
    /// <summary>
    /// Refresh token received during initial authentication
    /// </summary>
    public required string RefreshToken { get; init; }
}
