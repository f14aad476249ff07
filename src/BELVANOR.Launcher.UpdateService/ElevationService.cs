using BELVANOR.Launcher.Core.Services;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Detects whether the launcher runs with administrator rights (root on Linux and macOS).
/// </summary>
public sealed class ElevationService : IElevationService
{
    /// <inheritdoc />
    public bool IsElevated() => Environment.IsPrivilegedProcess;
}
