namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Provides information about the running environment (Development/Production).
/// </summary>
public interface IEnvironmentService
{
    /// <summary>
    /// Gets whether the application is running in Development environment.
    /// </summary>
    bool IsDevelopment { get; }

    /// <summary>
    /// Gets the current environment name (Development, Production, Staging, etc.).
    /// </summary>
    string EnvironmentName { get; }
}
