using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BELVANOR.Launcher.Core.Configuration;
using BELVANOR.Launcher.Core.Services;
using BELVANOR.Launcher.Core.State;
using BELVANOR.Launcher.Core.Models;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.Client.ViewModels;

/// <summary>
/// ViewModel for the game setup/configuration tab
/// Handles game and mod path configuration
/// </summary>
public partial class SetupTabViewModel : ViewModelBase
{
    private readonly IGameLauncherService _gameLauncherService;
    private readonly ISettingsService _settingsService;
    private readonly IApplicationStateService _appState;
    private readonly ILogger<SetupTabViewModel> _logger;

    [ObservableProperty]
    private string _gamePath;

    [ObservableProperty]
    private string _modPath;

    [ObservableProperty]
    private string _modulesPath = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    private TaskCompletionSource<string> _folderPickerTcs;
    private CancellationTokenSource _validationCts;

    public event EventHandler FolderPickerRequested;

    /// <summary>
    /// Initialize SetupTabViewModel with game launcher service
    /// Settings are loaded asynchronously via InitializeAsync()
    /// </summary>
    public SetupTabViewModel(
        IGameLauncherService gameLauncherService,
        ISettingsService settingsService,
        IApplicationStateService appState,
        ILogger<SetupTabViewModel> logger)
    {
        _gameLauncherService = gameLauncherService;
        _settingsService = settingsService;
        _appState = appState;
        _logger = logger;
    }

    /// <summary>
    /// Load settings and initialize the tab - must be called after construction
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // Load saved settings
            IsBusy = true;
            SetStatusInfo("Loading settings...");

            // Settings are read before any path is assigned, because assigning GamePath starts the
            // debounced validation and save.
            var settings = await _settingsService.LoadAsync();
            GamePath = settings.GamePath;
            ModPath = settings.ModPath;

            // Update modules path
            if (!string.IsNullOrWhiteSpace(GamePath))
            {
                ModulesPath = Path.Combine(GamePath, "Modules");
            }

            // Auto-detect if no game path is set
            if (string.IsNullOrWhiteSpace(GamePath))
            {
                // Detection runs only when no path was stored. A stored path is trusted here and
                // is checked afterwards by the debounced validation that its assignment starts.
                await DetectGamePathAsync();
            }
            else
            {
                SetStatusSuccess("Game path configured");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize setup tab");
            SetStatusError("Initialization failed - check logs");
        }
        finally
        {
            // DetectGamePathAsync clears IsBusy in its own finally. The flag can therefore turn
            // false before this block runs.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Automatically detects Bannerlord installation path
    /// </summary>
    [RelayCommand]
    private async Task DetectGamePathAsync()
    {
        // The operation scope is disposed when the method returns, after the finally block has
        // reset IsBusy.
        using var operation = _appState.BeginOperation(
            description: "Detecting game installation",
            sourceTab: "Setup");

        try
        {
            IsBusy = true;
            SetStatusInfo("Detecting game installation...");

            var detectedPath = await _gameLauncherService.DetectGamePathAsync();

            if (!string.IsNullOrWhiteSpace(detectedPath))
            {
                // Setting GamePath here also sets ModulesPath through OnGamePathChanged, so the
                // next line repeats that value.
                GamePath = detectedPath;
                ModulesPath = Path.Combine(GamePath, "Modules");
                SetStatusSuccess("Game path detected successfully");
                _logger.LogInformation("Auto-detected game path: {GamePath}", GamePath);

                // Save settings
                await SaveSettingsAsync();

                // Notify user
                _appState.PushNotification(new AppNotification(
                    NotificationPriority.Success, "Game path detected: " + detectedPath, "Setup", null, null));
            }
            else
            {
                SetStatusWarning("Could not auto-detect game - please select manually");
                _logger.LogWarning("Failed to auto-detect game path");

                // Notify user
                _appState.PushNotification(new AppNotification(
                    NotificationPriority.Warning, "Could not auto-detect game - please select manually", "Setup", null, null));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting game path");
            SetStatusError("Error detecting game path");

            // Error priority is used only when an exception escapes detection. A plain miss is
            // reported with Warning priority.
            _appState.PushNotification(new AppNotification(
                NotificationPriority.Error, $"Error detecting game path: {ex.Message}", "Setup", null, null));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens folder picker to manually select game path
    /// </summary>
    [RelayCommand]
    private async Task BrowseGamePathAsync()
    {
        using var operation = _appState.BeginOperation(
            description: "Browsing for game installation",
            sourceTab: "Setup");

        try
        {
            IsBusy = true;
            SetStatusInfo("Please select your Bannerlord installation folder...");

            var selectedPath = await RequestFolderPickerAsync();

            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                // Validate the selected path
                var isValid = await _gameLauncherService.ValidateGamePathAsync(selectedPath);

                if (isValid)
                {
                    GamePath = selectedPath;
                    ModulesPath = Path.Combine(GamePath, "Modules");
                    SetStatusSuccess("Game path set successfully");
                    _logger.LogInformation("User selected game path: {GamePath}", GamePath);

                    // Save settings
                    await SaveSettingsAsync();

                    // Notify user
                    _appState.PushNotification(new AppNotification(
                        NotificationPriority.Success, "Game path set: " + selectedPath, "Setup", null, null));
                }
                else
                {
                    SetStatusError("Selected folder is not a valid Bannerlord installation");
                    _logger.LogWarning("Invalid game path selected: {Path}", selectedPath);

                    // Notify user
                    _appState.PushNotification(new AppNotification(
                        NotificationPriority.Error, "Selected folder is not a valid Bannerlord installation. Please ensure the folder contains bin/Win64_Shipping_Client/Bannerlord.exe", "Setup", null, null));
                }
            }
            else
            {
                SetStatusInfo("Folder selection cancelled");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error browsing for game path");
            SetStatusError("Error browsing for game path");

            _appState.PushNotification(new AppNotification(
                NotificationPriority.Error, $"Error browsing for game path: {ex.Message}", "Setup", null, null));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Request folder picker dialog from UI
    /// </summary>
    private Task<string> RequestFolderPickerAsync()
    {
        // A fresh completion source is made for each request. The UI handles FolderPickerRequested
        // and must answer through CompleteFolderPicker, or the awaiting command stays pending.
        _folderPickerTcs = new TaskCompletionSource<string>();
        FolderPickerRequested?.Invoke(this, EventArgs.Empty);
        return _folderPickerTcs.Task;
    }

    /// <summary>
    /// Complete folder picker from UI
    /// </summary>
    public void CompleteFolderPicker(string selectedPath)
    {
        // TrySetResult ignores a second completion for the same request. Passing null or
        // whitespace makes BrowseGamePathAsync treat the pick as cancelled.
        _folderPickerTcs?.TrySetResult(selectedPath);
    }

    /// <summary>
    /// Saves current configuration to settings file
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        try
        {
            // The settings are reloaded before saving so that fields this tab does not own keep
            // their stored values. Only GamePath and ModPath are overwritten.
            var settings = await _settingsService.LoadAsync();
            settings.GamePath = GamePath;
            settings.ModPath = ModPath;
            // Modules path is derived - no need to store separately

            await _settingsService.SaveAsync(settings);
            _logger.LogInformation("Settings saved successfully");
        }
        catch (Exception ex)
        {
            // Save failures are logged and shown in the status only, never rethrown. Callers such
            // as the detect and browse commands therefore carry on as if the save worked.
            _logger.LogError(ex, "Failed to save settings");
            SetStatusError("Failed to save settings");
        }
    }

    /// <summary>
    /// Helper method to set info status
    /// </summary>
    private void SetStatusInfo(string message)
    {
        StatusMessage = message;
        StatusType = StatusType.Info;
    }

    /// <summary>
    /// Helper method to set warning status
    /// </summary>
    private void SetStatusWarning(string message)
    {
        StatusMessage = message;
        StatusType = StatusType.Warning;
    }

    /// <summary>
    /// Helper method to set error status
    /// </summary>
    private void SetStatusError(string message)
    {
        StatusMessage = message;
        StatusType = StatusType.Error;
    }

    /// <summary>
    /// Helper method to set success status
    /// </summary>
    private void SetStatusSuccess(string message)
    {
        StatusMessage = message;
        StatusType = StatusType.Success;
    }

    /// <summary>
    /// Validate game path with 500ms debounce to prevent validation on every keystroke
    /// </summary>
    private async Task ValidateGamePathDebounced(string path)
    {
        // Cancel any pending validation
        _validationCts?.Cancel();
        // Each call replaces the token source, so only the most recent path can reach the status
        // and save steps below. The previous source is cancelled but not disposed.
        _validationCts = new CancellationTokenSource();
        var token = _validationCts.Token;

        // Task.Delay throws OperationCanceledException when a newer keystroke cancels the wait.
        // The matching catch below treats that as a normal outcome.
        try
        {
            // Wait 500ms before validating
            await Task.Delay(500, token);

            if (token.IsCancellationRequested)
                return;

            // ValidateGamePathAsync takes no token, so a newer path can arrive while it runs. The
            // check after it drops that stale result rather than overwriting the status for the
            // newer path.
            var isValid = await _gameLauncherService.ValidateGamePathAsync(path);

            if (token.IsCancellationRequested)
                return;

            if (isValid)
            {
                SetStatusSuccess("Valid Bannerlord installation detected");
                // Save the path after successful validation
                await SaveSettingsAsync();
            }
            else
            {
                SetStatusWarning("Path does not contain a valid Bannerlord installation");
            }
        }
        catch (OperationCanceledException)
        {
            // Debounce cancelled - ignore
        }
        catch (Exception ex)
        {
            // Other failures are logged without changing the status, so the previous message stays
            // visible. Nothing propagates to the discarded task in OnGamePathChanged.
            _logger.LogError(ex, "Error validating game path");
        }
    }

    /// <summary>
    /// Update modules path when game path changes
    /// </summary>
    partial void OnGamePathChanged(string value)
    {
        // This runs on every GamePath assignment, not just typing. Loading, detecting and browsing
        // each start a validation, which saves again once it succeeds.
        if (!string.IsNullOrWhiteSpace(value))
        {
            // For example, "C:\Games\Bannerlord" becomes "C:\Games\Bannerlord\Modules".
            // ModulesPath is never read back from settings; it is always rebuilt from GamePath.
            ModulesPath = Path.Combine(value, "Modules");
            // Start debounced validation (500ms delay)
            _ = ValidateGamePathDebounced(value);
        }
        else
        {
            // An empty or whitespace path clears ModulesPath and starts no validation. Any
            // validation still pending is cancelled, so it cannot save the cleared path.
            ModulesPath = string.Empty;
            _validationCts?.Cancel();
        }
    }
}
