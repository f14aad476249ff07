namespace BELVANOR.Launcher.Core.Services;

/// <summary>
/// Service for launching the game.
/// </summary>
public interface IGameLauncherService
{
    /// <summary>
    /// Launches the game from the specified installation path.
    /// </summary>
    Task<bool> LaunchGameAsync(string gamePath, string modPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Detects the game installation path on disk.
    /// </summary>
    Task<string?> DetectGamePathAsync();

    /// <summary>
    /// Validates that the given path contains a valid game installation.
    /// </summary>
    Task<bool> ValidateGamePathAsync(string path);

    /// <summary>
    /// Checks whether the game process is currently running.
    /// </summary>
    bool IsGameRunning();
}
