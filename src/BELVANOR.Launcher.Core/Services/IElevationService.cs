namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Service for detecting and handling administrator privilege elevation.
/// </summary>
public interface IElevationService
{
    /// <summary>
    /// Checks if the current process is running with administrator privileges.
    /// </summary>
    /// <returns>True if running as administrator, false otherwise.</returns>
    bool IsElevated();
}
