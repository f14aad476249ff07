using System;

namespace BELVANOR.Contracts.Auth;

/// <summary>
/// Response containing a signed, time-limited download URL
/// </summary>
public sealed record SignedDownloadUrlResponse
{
    /// <summary>
    /// Signed URL for downloading content (valid for limited time)
    /// </summary>
    public required string Url { get; init; }

    /// <summary>
    /// When the URL expires
    /// </summary>
    public required DateTime ExpiresAt { get; init; }
}
