using System;
using System.Collections.Generic;
using System.Linq;

namespace BELVANOR.Contracts.Auth;

/// <summary>
/// Channel-role mapping for role-based access control
/// </summary>
public static class ChannelPermissions
{
    // Discord Server/Guild ID for role checking
    public static ulong GuildId { get; set; }

    /// <summary>
    /// Channel to required role mapping.
    /// Key: Channel name, Value: Required role IDs (empty array = public access). Until Initialize
    /// sets a role, Dev, Testing and Patreon require role 0, which no user matches.
    /// </summary>
    private static Dictionary<UpdateChannel, ulong[]> _requiredRoles = new()
    {
        [UpdateChannel.Public] = [],
        [UpdateChannel.Dev] = [0],
        [UpdateChannel.Testing] = [0],
        [UpdateChannel.Patreon] = [0]
    };

    /// <summary>
    /// Initializes the channel permissions with configured role IDs.
    /// Call this during application startup to configure which roles grant access to each channel.
    /// </summary>
    /// <param name="devRoleId">Discord role ID required for Dev channel access</param>
    /// <param name="testingRoleId">Discord role ID required for Testing channel access</param>
    /// <param name="patreonRoleId">Discord role ID required for Patreon channel access</param>
    public static void Initialize(ulong devRoleId, ulong testingRoleId, ulong patreonRoleId)
    {
        // A role ID of 0 is stored as it is, and no user matches it, so the channel stays locked.
        _requiredRoles[UpdateChannel.Dev] = [devRoleId];
        _requiredRoles[UpdateChannel.Testing] = [testingRoleId];
        _requiredRoles[UpdateChannel.Patreon] = [patreonRoleId];
    }

    /// <summary>
    /// Gets the dictionary of required roles per channel (read-only access)
    /// </summary>
    public static IReadOnlyDictionary<UpdateChannel, ulong[]> RequiredRoles => _requiredRoles;

    /// <summary>
    /// Check if user has access to a specific channel
    /// </summary>
    /// <param name="channel">The update channel to check access for</param>
    /// <param name="userRoleIds">Array of Discord role IDs the user has</param>
    /// <returns>True if user has access, false otherwise</returns>
    public static bool CanAccessChannel(UpdateChannel channel, ulong[] userRoleIds)
    {
        // A channel missing from the map is denied rather than treated as public.
        if (!RequiredRoles.TryGetValue(channel, out var requiredRoleIds))
            return false;

        // Only Public has no required role; Dev, Testing and Patreon always require one.
        if (requiredRoleIds.Length == 0)
            return true; // Public channel

        // An empty user role list grants no restricted channel. A required ID of 0 never matches,
        // and a null userRoleIds throws once a channel has a nonzero required role.
        return requiredRoleIds.Any(roleId => roleId != 0 && userRoleIds.Contains(roleId));
    }

    /// <summary>
    /// Get all channels accessible to a user based on their roles
    /// </summary>
    public static UpdateChannel[] GetAccessibleChannels(ulong[] userRoleIds)
    {
        // Output follows enum declaration order, e.g. roles for Testing only give [Testing,
        // Public]; still-unconfigured channels are left out.
        return Enum.GetValues<UpdateChannel>()
            .Where(channel => CanAccessChannel(channel, userRoleIds))
            .ToArray();
    }
}
