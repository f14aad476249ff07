using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BELVANOR.Contracts;
using BELVANOR.Launcher.Core.Services;
using BELVANOR.Launcher.Core.State;
using BELVANOR.Launcher.Core.Models;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.Client.ViewModels;

/// <summary>
/// ViewModel for the updates tab.
/// Picks the update channel and its storage folder, checks the channel for a release, installs it
/// and links its mod folders into the game's Modules folder.
/// </summary>
public partial class UpdatesTabViewModel : ViewModelBase
{
    private const string SourceTab = "Updates";

    private readonly IUpdateService _updateService;
    private readonly ISymlinkService _symlinkService;
    private readonly ISettingsService _settingsService;
    private readonly IApplicationStateService _appState;
    private readonly ILogger<UpdatesTabViewModel> _logger;

    private TaskCompletionSource<string?>? _folderPickerTcs;

    /// <summary>
    /// Channels the user may use; follows the app state's Discord channels.
    /// </summary>
    [ObservableProperty]
    private UpdateChannel[] _availableChannels;

    [ObservableProperty]
    private UpdateChannel _selectedChannel = UpdateChannel.Public;

    [ObservableProperty]
    private string _channelStoragePath = string.Empty;

    [ObservableProperty]
    private string? _installedVersion;

    [ObservableProperty]
    private UpdateChannel _activeChannel = UpdateChannel.Public;

    /// <summary>
    /// The release found by the last check, or null when the channel is up to date or not checked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvailableUpdateText))]
    [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    private ReleaseManifest? _availableUpdate;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(BrowseChannelStorageCommand))]
    private bool _isBusy;

    /// <summary>
    /// Raised when the user wants to pick the channel storage folder; the view answers through
    /// <see cref="CompleteChannelStorageFolderPicker"/>.
    /// </summary>
    public event EventHandler? ChannelStorageFolderPickerRequested;

    public UpdatesTabViewModel(
        IUpdateService updateService,
        ISymlinkService symlinkService,
        ISettingsService settingsService,
        IApplicationStateService appState,
        ILogger<UpdatesTabViewModel> logger)
    {
        _updateService = updateService;
        _symlinkService = symlinkService;
        _settingsService = settingsService;
        _appState = appState;
        _logger = logger;

        _availableChannels = _appState.AvailableChannels;
        _appState.DiscordStateChanged += OnDiscordStateChanged;
    }

    /// <summary>
    /// Version and size of the release found by the last check.
    /// </summary>
    public string? AvailableUpdateText => AvailableUpdate is null
        ? null
        : $"{AvailableUpdate.Version} ({AvailableUpdate.TotalSize / 1024.0:F1} KB, {AvailableUpdate.Files.Count} files)";

    /// <summary>
    /// The folder the selected channel installs into.
    /// </summary>
    private string InstallPath => Path.Combine(ChannelStoragePath, SelectedChannel.ToString());

    /// <summary>
    /// Loads the stored channel, storage folder and installed version; checks for an update when
    /// settings ask for it on startup, and installs it when updates are applied automatically.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            SelectedChannel = settings.Channel;
            ChannelStoragePath = settings.ChannelStoragePath;
            InstalledVersion = settings.InstalledVersion;
            ActiveChannel = settings.ActiveChannel;
            SetStatusInfo("Ready");

            if (settings.CheckUpdatesOnStartup)
            {
                await CheckForUpdatesAsync();

                if (AvailableUpdate is not null && settings.AutoApplyUpdates)
                {
                    await InstallUpdateAsync();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize updates tab");
            SetStatusError("Initialization failed - check logs");
        }
    }

    /// <summary>
    /// Checks the selected channel for a newer release than the one installed from it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task CheckForUpdatesAsync()
    {
        var channel = SelectedChannel;
        using var operation = _appState.BeginOperation($"Checking {channel} for updates", SourceTab);

        try
        {
            IsBusy = true;
            AvailableUpdate = null;
            SetStatusInfo($"Checking {channel} for updates...");

            var settings = await _settingsService.LoadAsync();
            // The installed version counts only for the channel it was installed from.
            var currentVersion = settings.ActiveChannel == channel ? settings.InstalledVersion : null;

            var manifest = await _updateService.CheckForUpdatesAsync(channel, currentVersion, InstallPath);
            AvailableUpdate = manifest;

            if (manifest is null)
            {
                SetStatusSuccess($"{channel} is up to date ({currentVersion})");
            }
            else
            {
                SetStatusInfo($"Update available for {channel}: {AvailableUpdateText}");
                _logger.LogInformation("Update available for {Channel}: {Version}", channel, manifest.Version);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update check failed for {Channel}", channel);
            SetStatusError($"Update check failed for {channel}");
            _appState.PushNotification(new AppNotification(
                NotificationPriority.Error, $"Update check failed for {channel}: {ex.Message}", SourceTab));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Downloads the release found by the last check, verifies it, links its mods into the game's
    /// Modules folder and stores it as the installed version.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallUpdateAsync()
    {
        var manifest = AvailableUpdate;
        if (manifest is null)
            return;

        var channel = SelectedChannel;
        var installPath = InstallPath;
        using var operation = _appState.BeginOperation($"Installing {channel} {manifest.Version}", SourceTab);

        try
        {
            IsBusy = true;
            ProgressPercent = 0;
            SetStatusInfo($"Installing {channel} {manifest.Version}...");

            var progress = new Progress<UpdateProgress>(p =>
            {
                // End reports carry no byte totals, so only transfer reports move the bar.
                if (p.TotalBytes > 0)
                    ProgressPercent = p.PercentComplete;
                ProgressText = p.StatusMessage;
            });

            if (!await _updateService.ApplyUpdateAsync(manifest, installPath, progress))
            {
                Fail($"Download of {channel} {manifest.Version} failed");
                return;
            }

            if (!await _updateService.VerifyInstallationAsync(manifest, installPath))
            {
                Fail($"Verification of {channel} {manifest.Version} failed");
                return;
            }

            var settings = await _settingsService.LoadAsync();
            if (!string.IsNullOrWhiteSpace(settings.GamePath))
            {
                var modulesPath = Path.Combine(settings.GamePath, "Modules");
                await _symlinkService.RemoveSymlinksAsync(modulesPath);
                if (!await _symlinkService.CreateSymlinksAsync(installPath, modulesPath))
                {
                    Fail($"Linking the {channel} mods into {modulesPath} failed");
                    return;
                }
            }

            settings.InstalledVersion = manifest.Version;
            settings.ActiveChannel = channel;
            await _settingsService.SaveAsync(settings);

            InstalledVersion = manifest.Version;
            ActiveChannel = channel;
            AvailableUpdate = null;
            ProgressPercent = 100;
            SetStatusSuccess($"Installed {channel} {manifest.Version}");
            _appState.PushNotification(new AppNotification(
                NotificationPriority.Success, $"Installed {channel} {manifest.Version}", SourceTab));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Install of {Channel} {Version} failed", channel, manifest.Version);
            Fail($"Install of {channel} {manifest.Version} failed: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the view for a channel storage folder and stores the chosen one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task BrowseChannelStorageAsync()
    {
        _folderPickerTcs = new TaskCompletionSource<string?>();
        ChannelStorageFolderPickerRequested?.Invoke(this, EventArgs.Empty);
        var path = await _folderPickerTcs.Task;

        if (string.IsNullOrWhiteSpace(path))
        {
            SetStatusInfo("Folder selection cancelled");
            return;
        }

        try
        {
            ChannelStoragePath = path;
            var settings = await _settingsService.LoadAsync();
            settings.ChannelStoragePath = path;
            await _settingsService.SaveAsync(settings);
            SetStatusSuccess($"Channel storage set to {path}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save channel storage path");
            SetStatusError("Failed to save settings");
        }
    }

    /// <summary>
    /// Completes the folder picker from the view; null means cancelled.
    /// </summary>
    public void CompleteChannelStorageFolderPicker(string? path)
    {
        _folderPickerTcs?.TrySetResult(path);
    }

    private bool CanRun() => !IsBusy;

    private bool CanInstall() => !IsBusy && AvailableUpdate is not null;

    /// <summary>
    /// A new channel is stored and forgets any update found for the old one.
    /// </summary>
    partial void OnSelectedChannelChanged(UpdateChannel value)
    {
        AvailableUpdate = null;
        _ = SaveChannelAsync(value);
    }

    private async Task SaveChannelAsync(UpdateChannel channel)
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            if (settings.Channel == channel)
                return;

            settings.Channel = channel;
            await _settingsService.SaveAsync(settings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save selected channel {Channel}", channel);
        }
    }

    /// <summary>
    /// Follows the channels the signed-in user may use; a channel that is no longer allowed falls
    /// back to Public.
    /// </summary>
    private void OnDiscordStateChanged(object? sender, DiscordStateChangedEventArgs e)
    {
        AvailableChannels = e.AvailableChannels;
        if (Array.IndexOf(AvailableChannels, SelectedChannel) < 0)
        {
            SelectedChannel = UpdateChannel.Public;
        }
    }

    private void Fail(string message)
    {
        SetStatusError(message);
        _appState.PushNotification(new AppNotification(NotificationPriority.Error, message, SourceTab));
    }

    private void SetStatusInfo(string message) => (StatusMessage, StatusType) = (message, StatusType.Info);
    private void SetStatusError(string message) => (StatusMessage, StatusType) = (message, StatusType.Error);
    private void SetStatusSuccess(string message) => (StatusMessage, StatusType) = (message, StatusType.Success);
}
