namespace BELVANOR.Contracts;

/// <summary>
/// Extension methods for <see cref="UpdateChannel"/>.
/// </summary>
public static class UpdateChannelExtensions
{
    /// <summary>
    /// Returns the manifest path segment for this channel.
    /// Example: Dev → "dev", Patreon → "patreon"
    /// </summary>
    public static string ToUrlSegment(this UpdateChannel channel) => channel switch
    {
        UpdateChannel.Dev      => "dev",
        UpdateChannel.Testing  => "testing",
        UpdateChannel.Patreon  => "patreon",
        UpdateChannel.Public   => "public",
        _ => throw new ArgumentOutOfRangeException(nameof(channel))
    };
    
    /// <summary>
    /// Returns the display name for this channel.
    /// </summary>
    public static string ToDisplayName(this UpdateChannel channel) => channel switch
    {
        UpdateChannel.Dev      => "Development",
        UpdateChannel.Testing  => "Testing",
        UpdateChannel.Patreon  => "Patreon Early Access",
        UpdateChannel.Public   => "Public Stable",
        _ => throw new ArgumentOutOfRangeException(nameof(channel))
    };
    
    /// <summary>
    /// Parses a channel string to <see cref="UpdateChannel"/>.
    /// </summary>
    public static UpdateChannel FromUrlSegment(string segment) => 
        segment.ToLowerInvariant() switch
        {
            "dev"      => UpdateChannel.Dev,
            "testing"  => UpdateChannel.Testing,
            "patreon"  => UpdateChannel.Patreon,
            "public"   => UpdateChannel.Public,
            _ => throw new ArgumentException($"Unknown channel: {segment}", nameof(segment))
        };
}
