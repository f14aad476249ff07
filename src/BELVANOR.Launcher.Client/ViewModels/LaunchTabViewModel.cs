/*
 * Drives the launch tab: on start it reads the launcher version, stops early without elevation,
 * otherwise loads the saved game and mod paths and then runs the launcher self-update check, which
 * may hand off to the updater. LaunchGameAsync first writes the current paths back to settings,
 * then starts the game and shuts the desktop application down on success. CanLaunchGame gates the
 * generated LaunchGameCommand, and the partial change hooks re-query it whenever a path, IsBusy or
 * IsGameRunning changes. Progress and errors go to the inherited StatusMessage/StatusType through
 * the SetStatus helpers, and user-facing problems are also pushed to the shared application state
 * as notifications.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BELVANOR.Launcher.Core.Services;
using BELVANOR.Launcher.Core.State;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Client.ViewModels;

public partial class LaunchTabViewModel : ViewModelBase
{
    private readonly IGameLauncherService _gameLauncherService;
    private readonly ILauncherUpdateService _launcherUpdateService;
    private readonly ISettingsService _settingsService;
    private readonly IElevationService _elevationService;
    private readonly IEnvironmentService _environmentService;
    /// <summary>
    /// Shared application state: operation scopes and notifications raised here are what the main
    /// window reads for its indicators.
    /// </summary>
    private readonly IApplicationStateService _appState;
    private readonly ILogger<LaunchTabViewModel> _logger;

    /// <summary>
    /// GamePath, ModPath, IsGameRunning and IsBusy together decide CanLaunchGame; each generated
    /// setter ends in a hook at the bottom of the class that re-queries the launch command.
    /// </summary>
    [ObservableProperty]
    private string? _gamePath;

    [ObservableProperty]
    private string? _modPath;

    [ObservableProperty]
    private bool _isGameRunning;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Shown until InitializeAsync reads the real version.
    /// </summary>
    [ObservableProperty]
    private string _launcherVersion = "Unknown";

    public LaunchTabViewModel(
        IGameLauncherService gameLauncherService,
        ILauncherUpdateService launcherUpdateService,
        ISettingsService settingsService,
        IElevationService elevationService,
        IEnvironmentService environmentService,
        IApplicationStateService appState,
        ILogger<LaunchTabViewModel> logger)
    {
        _gameLauncherService = gameLauncherService;
        _launcherUpdateService = launcherUpdateService;
        _settingsService = settingsService;
        _elevationService = elevationService;
        _environmentService = environmentService;
        _appState = appState;
        _logger = logger;
    }

    public async Task InitializeAsync()
    {
        try
        {
            // Setting IsBusy disables the launch command through OnIsBusyChanged until the finally
            // block clears it.
            IsBusy = true;
            SetStatusInfo("Loading settings...");
            
            // Get launcher version
            LauncherVersion = _launcherUpdateService.GetCurrentVersion();
            _logger.LogInformation("Launcher version: {Version}", LauncherVersion);

            // Check for admin rights first
            if (!_elevationService.IsElevated())
            {
                SetStatusWarning("Administrator rights required - Please run the launcher as administrator to download and manage mods");
                _logger.LogWarning("Launcher is not running with administrator privileges - symlink creation will fail");
                
                _appState.PushNotification(new AppNotification(
                    NotificationPriority.Warning,
                    "Administrator rights required - Please restart the launcher as administrator to download and manage mods",
                    "Launch"
                ));
                
                IsBusy = false;
                // Returning here skips loading settings and the update check, so the paths stay
                // empty unless entered by hand and the launch command stays disabled; the finally
                // block still runs.
                return;
            }

            var settings = await _settingsService.LoadAsync();
            GamePath = settings.GamePath;
            ModPath = settings.ModPath;
            // The running state is sampled only here and after a successful launch, not polled.
            UpdateGameRunningStatus();
            
            // This "Ready" stays only if the update check below returns early in development;
            // otherwise the check replaces it.
            SetStatusInfo("Ready");
            
            // Check for launcher self-updates
            await CheckForLauncherUpdateAsync();
        }
        catch (Exception ex)
        {
            // CheckForLauncherUpdateAsync catches its own errors, so this mainly sees failures
            // from the version read, the elevation check or loading settings.
            _logger.LogError(ex, "Failed to initialize launch tab");
            SetStatusError("Initialization failed - check logs");
        }
        finally
        {
            // Runs on every path, including the non-elevated early return, re-enabling the command
            // when the paths are set.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Generates LaunchGameCommand; CanLaunchGame is re-evaluated only when a hook calls
    /// NotifyCanExecuteChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLaunchGame))]
    private async Task LaunchGameAsync()
    {
        // Repeats the path part of CanLaunchGame so a direct call still stops before any settings
        // are saved or a launch is attempted.
        if (string.IsNullOrWhiteSpace(GamePath) || string.IsNullOrWhiteSpace(ModPath))
        {
            SetStatusWarning("Please configure game and mod paths first");
            return;
        }

        // The using scope disposes the operation on every exit path, including exceptions.
        using var operation = _appState.BeginOperation("Launching game", "Launch");
        try
        {
            IsBusy = true;
            SetStatusInfo("Launching game...");

            // SaveSettingsAsync swallows its own errors, so a failed save only sets an error
            // status that the next line overwrites, and the launch goes ahead.
            await SaveSettingsAsync();

            // With CancellationToken.None nothing here can stop a launch once started.
            var success = await _gameLauncherService.LaunchGameAsync(
                GamePath,
                ModPath,
                CancellationToken.None);

            if (success)
            {
                SetStatusSuccess("Game launched successfully");
                UpdateGameRunningStatus();
                
                // Close the launcher after successfully starting the game
                // Game will continue running independently
                _logger.LogInformation("Closing launcher after successful game launch");
                
                // Only a classic desktop lifetime is shut down; under any other lifetime the
                // launcher stays open showing the success status.
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    desktop.Shutdown();
                }
            }
            else
            {
                // A false result, as opposed to an exception, is reported in both the status bar
                // and a notification.
                SetStatusError("Failed to launch game - check game path");
                _appState.PushNotification(new AppNotification(
                    NotificationPriority.Error,
                    "Failed to launch game - check game path",
                    "Launch"));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch game");
            SetStatusError($"Launch failed: {ex.Message}");
            _appState.PushNotification(new AppNotification(
                NotificationPriority.Error,
                $"Launch failed: {ex.Message}",
                "Launch"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Checks for launcher self-updates
    /// </summary>
    private async Task CheckForLauncherUpdateAsync()
    {
        // The operation covers the whole check, including the delays, and is disposed when the
        // method returns.
        using var operation = _appState.BeginOperation("Checking for launcher updates", "Launch");
        try
        {
            // Read again here rather than taken from LauncherVersion.
            var currentVersion = _launcherUpdateService.GetCurrentVersion();
            _logger.LogInformation("=== LAUNCHER UPDATE CHECK START ===");
            _logger.LogInformation("Current launcher version: {Version}", currentVersion);
            _logger.LogInformation("Environment: {Environment}", _environmentService.EnvironmentName);

            // Skip update check in development/debug mode
            if (_environmentService.IsDevelopment)
            {
                // Returning here leaves the "Ready" set by InitializeAsync in place.
                _logger.LogInformation("Skipping launcher update check - running in development mode");
                _logger.LogInformation("=== LAUNCHER UPDATE CHECK SKIPPED (DEVELOPMENT) ===");
                return;
            }

            // Show checking status
            SetStatusInfo($"Checking for launcher updates... (current: {currentVersion})");

            // A null result means no newer version was found.
            var newVersion = await _launcherUpdateService.CheckForLauncherUpdateAsync(CancellationToken.None);

            if (newVersion is not null)
            {
                // Launcher update available - auto-apply
                _logger.LogInformation("Launcher update available: {CurrentVersion} -> {NewVersion}",
                    currentVersion, newVersion);

                // Show update notification with status bar
                SetStatusWarning($"Launcher update available: {currentVersion} -> {newVersion} - Updating now...");

                // Show a notification before auto-applying
                _appState.PushNotification(new AppNotification(
                    NotificationPriority.Info,
                    $"Launcher update available: {currentVersion} -> {newVersion} - Updating now...",
                    "Launch"));

                // Give user 2 seconds to see the notification
                await Task.Delay(2000);

                _logger.LogInformation("Starting launcher update to version {NewVersion}", newVersion);
                _logger.LogInformation("Launching bootstrap updater...");

                // Auto-apply the launcher update (launcher will exit)
                await _launcherUpdateService.ApplyLauncherUpdateAsync(newVersion, CancellationToken.None);

                // This should never be reached because ApplyLauncherUpdateAsync exits the launcher
                _logger.LogError("CRITICAL: ApplyLauncherUpdateAsync returned without exiting!");
                // Returning here keeps the "Ready" success status below from overwriting the
                // update message.
                return;
            }

            _logger.LogInformation("Launcher is up to date: {Version}", currentVersion);
            _logger.LogInformation("=== LAUNCHER UPDATE CHECK COMPLETE - NO UPDATE ===");
            // Replaces the Info-type "Ready" from InitializeAsync with a Success-type one.
            SetStatusSuccess("Ready");
        }
        catch (Exception ex)
        {
            // Because InitializeAsync awaits this method, IsBusy stays true through this catch and
            // its three-second delay, so the launch command stays disabled until "Ready" is shown.
            _logger.LogError(ex, "Failed to check for launcher updates");
            SetStatusError($"Launcher update check failed: {ex.Message}");
            _appState.PushNotification(new AppNotification(
                NotificationPriority.Warning,
                $"Launcher update check failed: {ex.Message}",
                "Launch"));

            // Revert to ready status after a delay
            await Task.Delay(3000);
            SetStatusInfo("Ready");
        }
    }

    private void UpdateGameRunningStatus()
    {
        // Asks the launcher service directly; no process is tracked by this view model.
        IsGameRunning = _gameLauncherService.IsGameRunning();
    }

    private bool CanLaunchGame()
    {
        // For example, with both paths set, IsBusy false and IsGameRunning false this returns
        // true; any one failing condition disables the command.
        return !IsBusy && !IsGameRunning && !string.IsNullOrWhiteSpace(GamePath) && !string.IsNullOrWhiteSpace(ModPath);
    }

    /// <summary>
    /// Each hook tells the command to re-query CanLaunchGame after its property changes.
    /// </summary>
    partial void OnGamePathChanged(string? value) => LaunchGameCommand.NotifyCanExecuteChanged();
    partial void OnModPathChanged(string? value) => LaunchGameCommand.NotifyCanExecuteChanged();
    partial void OnIsGameRunningChanged(bool value) => LaunchGameCommand.NotifyCanExecuteChanged();
    partial void OnIsBusyChanged(bool value) => LaunchGameCommand.NotifyCanExecuteChanged();

    private async Task SaveSettingsAsync()
    {
        try
        {
            // Loads the stored settings first so only the two paths are overwritten and every
            // other saved value is kept.
            var settings = await _settingsService.LoadAsync();
            settings.GamePath = GamePath;
            settings.ModPath = ModPath;
            await _settingsService.SaveAsync(settings);
            _logger.LogInformation("Settings saved successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings");
            SetStatusError("Failed to save settings");
        }
    }

    /// <summary>
    /// Each helper sets the message and its type together through a tuple assignment.
    /// </summary>
    private void SetStatusInfo(string message) => (StatusMessage, StatusType) = (message, StatusType.Info);
    private void SetStatusWarning(string message) => (StatusMessage, StatusType) = (message, StatusType.Warning);
    private void SetStatusError(string message) => (StatusMessage, StatusType) = (message, StatusType.Error);
    private void SetStatusSuccess(string message) => (StatusMessage, StatusType) = (message, StatusType.Success);
}
