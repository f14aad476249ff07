using System.Diagnostics;
using System.Runtime.InteropServices;
using BELVANOR.Launcher.Core.Services;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Service for launching the Bannerlord game client.
/// </summary>
public sealed class GameLauncherService : IGameLauncherService
{
    private readonly ILogger<GameLauncherService> _logger;
    private const string GameExecutableName = "Bannerlord.exe";
    private const string GameProcessName = "Bannerlord";

    /// <summary>
    /// Module load order configuration. Lower number = loads first.
    /// This ensures dependencies load in the correct order.
    /// </summary>
    private static readonly string[] ModuleLoadOrder =
    [
        "Bannerlord.Harmony",       // Core Harmony patching library - MUST load first
        "Bannerlord.ButterLib",     // Common library for Bannerlord mods
        "Bannerlord.UIExtenderEx",  // UI extension framework
        "Bannerlord.MBOptionScreen",// Option menu framework
        "Native",                   // Base game native module
        "Alliance.Wargs",
        "SandBoxCore",              // Base for sandbox mode
        "SandBox",                  // Sandbox mode module
        "StoryMode",                // Story mode module
        "CustomBattle",             // Custom battle module
        "BannerColorPersistence",   // Banner persistence
        "BirthAndDeath",            // Birth and death system
        "LOTRLOME_Armory",          // Armory module
        "BELVANOR",                  // Main LOTR mod - MUST load before patch
        "LOTR_Map",                 // Map module
        "BetterExceptionWindow",    // Exception window module
    ];

    /// <summary>
    /// Modules that should ALWAYS be included if installed.
    /// These are either managed as subscribed items or required for proper operation.
    /// </summary>
    private static readonly HashSet<string> AlwaysIncludeModules =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Bannerlord.Harmony",
            "Bannerlord.ButterLib",
            "Bannerlord.UIExtenderEx",
            "Bannerlord.MBOptionScreen",
        };

    /// <summary>
    /// Modules to exclude from the game launch command line.
    /// These typically cause issues or should be loaded conditionally.
    /// </summary>
    private static readonly string[] ExcludedModules =
    [
        "Multiplayer", // Should not be in single player launch
    ];

    /// <summary>
    /// Initializes a new instance of the <see cref="GameLauncherService"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public GameLauncherService(ILogger<GameLauncherService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> LaunchGameAsync(string gamePath, string modPath, CancellationToken cancellationToken = default)
    {
        try
        {
            var exePath = Path.Combine(gamePath, "bin", "Win64_Shipping_Client", GameExecutableName);
            if (!File.Exists(exePath))
            {
                _logger.LogError("Game executable not found at {ExePath}", exePath);
                return false;
            }

            // Build module load order for the game
            var modulesPath = Path.Combine(gamePath, "Modules");
            var moduleArgs = BuildModuleLoadOrderArgs(modulesPath);
            var arguments = $"/disableautogenexceptions /singleplayer {moduleArgs}";

            var workingDir = Path.GetDirectoryName(exePath);

            // Log the full launch command
            _logger.LogInformation("=== GAME LAUNCH COMMAND ===");
            _logger.LogInformation("Executable: {ExePath}", exePath);
            _logger.LogInformation("Working Directory: {WorkingDir}", workingDir);
            _logger.LogInformation("Arguments: {Arguments}", arguments);
            _logger.LogInformation(
                "Full Command: \"{ExePath}\" {Arguments}",
                exePath,
                arguments
            );
            _logger.LogInformation("===========================");

            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = workingDir,
                UseShellExecute = true,
                Arguments = arguments,
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                _logger.LogError("Failed to start game process");
                return false;
            }

            _logger.LogInformation(
                "Game launched successfully with PID {ProcessId}",
                process.Id
            );

            // Give the game a moment to start; a cancelled wait still reports the running game
            await Task.Delay(1000, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch game from {GamePath}", gamePath);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<string?> DetectGamePathAsync()
    {
        _logger.LogInformation("Attempting to detect Bannerlord installation path");

        var candidatePaths = new List<string>();

        // Add platform-specific paths
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            candidatePaths.AddRange(GetWindowsSteamPaths());
            candidatePaths.AddRange(GetWindowsGOGPaths());
            candidatePaths.AddRange(GetWindowsEpicPaths());
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            candidatePaths.AddRange(GetLinuxSteamPaths());
        }

        // Check each path
        foreach (var path in candidatePaths)
        {
            if (await ValidateGamePathAsync(path))
            {
                _logger.LogInformation("Found Bannerlord installation at {Path}", path);
                return path;
            }
        }

        _logger.LogWarning("Failed to auto-detect Bannerlord installation");

        return null;
    }

    /// <inheritdoc />
    public bool IsGameRunning()
    {
        try
        {
            var processes = Process.GetProcessesByName(GameProcessName);
            return processes.Length > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check if game is running");
            return false;
        }
    }

    #region Platform-Specific Path Detection

    private static IEnumerable<string> GetWindowsSteamPaths()
    {
        var paths = new List<string>();

        // Check registry for Steam install location
        var steamPath = GetSteamPathFromRegistry();
        if (!string.IsNullOrWhiteSpace(steamPath))
        {
            paths.Add(steamPath);
        }

        // Check Steam library folders
        paths.AddRange(GetSteamLibraryFolders());

        // Common Steam installation paths
        var commonPaths = new List<string>
        {
            @"C:\Program Files (x86)\Steam\steamapps\common\Mount & Blade II Bannerlord",
            @"C:\Program Files\Steam\steamapps\common\Mount & Blade II Bannerlord",
        };

        // Check each drive for SteamLibrary folders
        var drives = DriveInfo
            .GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed)
            .Select(d => d.Name.TrimEnd('\\'));

        foreach (var drive in drives)
        {
            commonPaths.Add(
                Path.Combine(
                    drive,
                    @"SteamLibrary\steamapps\common\Mount & Blade II Bannerlord"
                )
            );
            commonPaths.Add(
                Path.Combine(
                    drive,
                    @"Steam\steamapps\common\Mount & Blade II Bannerlord"
                )
            );
        }

        paths.AddRange(commonPaths.Where(Directory.Exists));
        return paths.Distinct();
    }

    private static string? GetSteamPathFromRegistry()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return null;
        }

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\Valve\Steam"
            );

            if (key?.GetValue("InstallPath") is string steamDir && !string.IsNullOrWhiteSpace(steamDir))
            {
                var gamePath = Path.Combine(
                    steamDir,
                    @"steamapps\common\Mount & Blade II Bannerlord"
                );
                return Directory.Exists(gamePath) ? gamePath : null;
            }
        }
        catch
        {
            // Registry access failed, ignore
        }

        return null;
    }

    private static IEnumerable<string> GetSteamLibraryFolders()
    {
        var paths = new List<string>();

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return paths;
        }

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\Valve\Steam"
            );

            if (key?.GetValue("InstallPath") is not string steamPath || string.IsNullOrWhiteSpace(steamPath))
            {
                return paths;
            }

            var libraryConfig = Path.Combine(steamPath, @"steamapps\libraryfolders.vdf");
            if (!File.Exists(libraryConfig))
            {
                return paths;
            }

            var content = File.ReadAllText(libraryConfig);
            var regex = new System.Text.RegularExpressions.Regex(@"""path""\s+""([^""]+)""");
            var matches = regex.Matches(content);

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                if (match.Groups.Count > 1)
                {
                    var path = match.Groups[1].Value.Replace(@"\\", @"\");
                    var gamePath = Path.Combine(
                        path,
                        @"steamapps\common\Mount & Blade II Bannerlord"
                    );

                    if (Directory.Exists(gamePath))
                    {
                        paths.Add(gamePath);
                    }
                }
            }
        }
        catch
        {
            // Failed to parse library folders, ignore
        }

        return paths;
    }

    private static string? GetGOGPathFromRegistry()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return null;
        }

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\GOG.com\Games\1564781494"
            );

            if (key?.GetValue("path") is string gogPath && Directory.Exists(gogPath))
            {
                return gogPath;
            }
        }
        catch
        {
            // Registry access failed, ignore
        }

        return null;
    }

    private static IEnumerable<string> GetWindowsGOGPaths()
    {
        var paths = new List<string>();

        // Check registry for GOG install location (primary)
        var gogPath = GetGOGPathFromRegistry();
        if (!string.IsNullOrWhiteSpace(gogPath))
        {
            paths.Add(gogPath);
        }

        // Fallback: Common GOG Galaxy installation paths
        var commonPaths = new List<string>
        {
            @"C:\GOG Games\Mount & Blade II Bannerlord",
            @"C:\Program Files\GOG Games\Mount & Blade II Bannerlord",
            @"C:\Program Files (x86)\GOG Games\Mount & Blade II Bannerlord",
        };

        paths.AddRange(commonPaths.Where(Directory.Exists));
        return paths.Distinct();
    }

    private static string? GetEpicPathFromManifests()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return null;
        }

        try
        {
            // Epic Games uses manifest JSON files in the common application data folder
            var manifestPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Epic\EpicGamesLauncher\Data\Manifests"
            );

            if (Directory.Exists(manifestPath))
            {
                var manifestFiles = Directory.GetFiles(manifestPath, "*.item");
                foreach (var file in manifestFiles)
                {
                    var content = File.ReadAllText(file);
                    if (content.Contains("Mount") && content.Contains("Blade") && content.Contains("Bannerlord"))
                    {
                        // Parse JSON manifest to find InstallLocation
                        var match = System.Text.RegularExpressions.Regex.Match(
                            content,
                            @"""InstallLocation""\s*:\s*""([^""]+)"""
                        );
                        if (match.Success && match.Groups.Count > 1)
                        {
                            var locationJson = match.Groups[1].Value;
                            var location = locationJson.Replace(@"\\", @"\");
                            if (Directory.Exists(location))
                            {
                                return location;
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // Epic detection failed, ignore
        }

        return null;
    }

    private static IEnumerable<string> GetWindowsEpicPaths()
    {
        var paths = new List<string>();

        // Check manifest for Epic install location (primary)
        var epicPath = GetEpicPathFromManifests();
        if (!string.IsNullOrWhiteSpace(epicPath))
        {
            paths.Add(epicPath);
        }

        // Fallback: Common Epic Games installation paths
        var commonPaths = new List<string>
        {
            @"C:\Program Files\Epic Games\Mount & Blade II Bannerlord",
            @"C:\Program Files (x86)\Epic Games\Mount & Blade II Bannerlord",
        };

        paths.AddRange(commonPaths.Where(Directory.Exists));
        return paths.Distinct();
    }

    private static IEnumerable<string> GetLinuxSteamPaths()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var paths = new List<string>
        {
            // Native Steam installation
            Path.Combine(
                home,
                ".steam/steam/steamapps/common/Mount & Blade II Bannerlord"
            ),
            // Flatpak Steam installation
            Path.Combine(
                home,
                ".local/share/Steam/steamapps/common/Mount & Blade II Bannerlord"
            ),
        };

        return paths.Where(Directory.Exists);
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Builds the module load order argument string for the game launch.
    /// Priority modules come first in their configured order; other installed modules
    /// follow alphabetically, except those excluded from single player launches.
    /// </summary>
    private string BuildModuleLoadOrderArgs(string modulesPath)
    {
        // Get all installed module folders
        if (!Directory.Exists(modulesPath))
        {
            _logger.LogWarning("Modules path does not exist: {ModulesPath}", modulesPath);
            // Return minimal load order with just core modules
            return "_MODULES_*Native*BELVANOR*_MODULES_";
        }

        var installedModules = new HashSet<string>(
            Directory
                .GetDirectories(modulesPath)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name))
                .Cast<string>(),
            StringComparer.OrdinalIgnoreCase
        );

        _logger.LogInformation(
            "Found {Count} installed modules in {Path}",
            installedModules.Count,
            modulesPath
        );
        foreach (var module in installedModules.OrderBy(m => m))
        {
            _logger.LogDebug("  Installed: {Module}", module);
        }

        // Build the final module order:
        // 1. Add priority modules FIRST (in their specified order) if they're installed
        // 2. Then add any remaining installed modules that we DON'T consider priority (user's custom modules)
        // 3. Exclude modules that would cause issues if loaded in single player

        var orderedModules = new List<string>();
        var addedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Phase 1: Add priority modules first (in their specified order)
        foreach (var priorityModule in ModuleLoadOrder)
        {
            // Check if module is installed OR should always be included (subscribed items)
            if (installedModules.Contains(priorityModule) || AlwaysIncludeModules.Contains(priorityModule))
            {
                orderedModules.Add(priorityModule);
                addedModules.Add(priorityModule);

                // Log if we're adding a module that isn't installed (will be downloaded/subscribed)
                if (AlwaysIncludeModules.Contains(priorityModule) && !installedModules.Contains(priorityModule))
                {
                    _logger.LogDebug("Added required workshop module (not in Modules dir): {Module}", priorityModule);
                }
                else
                {
                    _logger.LogDebug("Added priority module: {Module}", priorityModule);
                }
            }
            else
            {
                _logger.LogDebug("Priority module not installed, skipping: {Module}", priorityModule);
            }
        }

        var excludedSet = new HashSet<string>(
            ExcludedModules,
            StringComparer.OrdinalIgnoreCase
        );

        // Phase 2: Add any other installed modules not in our priority list
        // Exclude modules that would cause issues in single player
        foreach (var module in installedModules.OrderBy(m => m))
        {
            if (addedModules.Contains(module))
            {
                continue; // Already added as priority module
            }

            if (excludedSet.Contains(module))
            {
                _logger.LogInformation("Skipping excluded module: {Module}", module);
                continue;
            }

            orderedModules.Add(module);
            _logger.LogWarning(
                "Added unlisted module (may affect load order): {Module}",
                module
            );
        }

        if (orderedModules.Count == 0)
        {
            _logger.LogWarning("No modules found, using fallback");
            return "_MODULES_*Native*BELVANOR*_MODULES_";
        }

        // Build the argument string
        var moduleList = string.Join("*", orderedModules);
        var argString = $"_MODULES_*{moduleList}*_MODULES_";

        _logger.LogInformation(
            "Final module load order ({Count} modules): {Modules}",
            orderedModules.Count,
            argString
        );
        return argString;
    }

    /// <inheritdoc />
    public async Task<bool> ValidateGamePathAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return false;
        }

        // Check for essential game files
        var exePath = Path.Combine(path, "bin", "Win64_Shipping_Client", GameExecutableName);
        var modulesPath = Path.Combine(path, "Modules");

        var isValid = File.Exists(exePath) && Directory.Exists(modulesPath);

        if (isValid)
        {
            _logger.LogDebug("Valid game path detected at {Path}", path);
        }

        return await Task.FromResult(isValid);
    }

    #endregion
}
