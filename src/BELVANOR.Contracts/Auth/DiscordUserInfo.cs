namespace BELVANOR.Contracts.Auth;

/// <summary>
/// Discord user information retrieved after successful authentication
/// </summary>
public sealed record DiscordUserInfo
{
    /// <summary>
    /// Discord user ID
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Discord username
    /// </summary>
    public required string Username { get; init; }

    /// <summary>
    /// Discord discriminator (the '#0001' part, or '0' for new username format)
    /// </summary>
    public required string Discriminator { get; init; }

    /// <summary>
    /// User's avatar hash (for constructing avatar URLs)
    /// </summary>
    public string? Avatar { get; init; }

    /// <summary>
    /// User's role IDs in the server (for role-based channel access)
    /// </summary>
    public required ulong[] RoleIds { get; init; }

    /// <summary>
    /// Display name (username#discriminator or just username for new format)
    /// </summary>
    public string DisplayName => Discriminator == "0" ? Username : $"{Username}#{Discriminator}";
}
