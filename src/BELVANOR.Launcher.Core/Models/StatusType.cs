namespace BELVANOR.Launcher.Core.Models;

/// <summary>
/// Defines the type/severity of a global status message.
/// </summary>
public enum StatusType
{
    /// <summary>
    /// Informational status (default theming).
    /// </summary>
    Info,

    /// <summary>
    /// Warning status (yellow/amber theming).
    /// </summary>
    Warning,

    /// <summary>
    /// Error status (red theming).
    /// </summary>
    Error,

    /// <summary>
    /// Success status (green theming).
    /// </summary>
    Success
}
