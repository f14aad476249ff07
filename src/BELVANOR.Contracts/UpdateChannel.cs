namespace BELVANOR.Contracts;

/// <summary>
/// Release channels for updates
/// </summary>
public enum UpdateChannel
{
    /// <summary>
    /// Development builds
    /// </summary>
    Dev,

    /// <summary>
    /// Testing builds for early feedback
    /// </summary>
    Testing,

    /// <summary>
    /// Early access for Patreon supporters
    /// </summary>
    Patreon,

    /// <summary>
    /// Stable public release
    /// </summary>
    Public
}
