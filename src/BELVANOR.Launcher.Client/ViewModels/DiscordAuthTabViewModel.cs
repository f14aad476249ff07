/*
 * Tracks whether the user is signed in through the Discord auth service and which update channels
 * they may use, and mirrors both into the shared application state. InitializeAsync subscribes to
 * the service's state-change event and, if a user is already signed in, first shows the channels
 * cached in settings and then asks the server for fresh ones. Later sign-ins and sign-outs arrive
 * through the event handler or the two relay commands. Apart from the cached preload, each path
 * that changes the channels also calls UpdateDiscordState, and Public alone is the fallback
 * whenever access is unknown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BELVANOR.Contracts.Auth;
using BELVANOR.Contracts;
using BELVANOR.Launcher.Core.Configuration;
using BELVANOR.Launcher.Core.Services;
using BELVANOR.Launcher.Core.State;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BELVANOR.Launcher.Client.ViewModels;

public partial class DiscordAuthTabViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// May be null; InitializeAsync and the commands check for this, and
    /// RestoreAccessibleChannelsAsync is reached only after such a check or from the handler, which
    /// is only subscribed when the service exists.
    /// </summary>
    private readonly IDiscordAuthService? _discordAuthService;
    private readonly ISettingsService _settingsService;
    private readonly IApplicationStateService _appState;
    private readonly ILogger<DiscordAuthTabViewModel> _logger;
    /// <summary>
    /// Makes Dispose idempotent, so the event handler is detached at most once.
    /// </summary>
    private bool _disposed;

    public DiscordAuthTabViewModel(
        ISettingsService settingsService,
        IApplicationStateService appState,
        ILogger<DiscordAuthTabViewModel> logger,
        IDiscordAuthService? discordAuthService = null)
    {
        _settingsService = settingsService;
        _appState = appState;
        _logger = logger;
        _discordAuthService = discordAuthService;
    }

    /// <summary>
    /// The handler is attached before the current state is read, so a change raised right after the
    /// check is still seen.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_discordAuthService == null)
        {
            SetStatusWarning("Discord auth service not available");
            return;
        }

        try
        {
            _discordAuthService.AuthenticationStateChanged += OnAuthenticationStateChanged;

            if (_discordAuthService.IsAuthenticated && _discordAuthService.CurrentUser != null)
            {
                IsDiscordAuthenticated = true;
                DiscordUsername = _discordAuthService.CurrentUser.Username;
                // The cached list only fills the view quickly; it is not pushed to app state
                // because the next call replaces it and pushes the result.
                await LoadCachedChannelsAsync();
                await RestoreAccessibleChannelsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Discord auth");
            SetStatusError("Discord initialization failed - check logs");
        }
    }

    /// <summary>
    /// Event handlers must be async void, so everything is wrapped in try/catch; an exception here
    /// would otherwise escape to the synchronization context.
    /// </summary>
    private async void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
    {
        try
        {
            IsDiscordAuthenticated = e.IsAuthenticated;
            DiscordUsername = e.User?.Username;

            if (e.IsAuthenticated)
            {
                await RestoreAccessibleChannelsAsync();
            }
            else
            {
                AccessibleChannels = new[] { UpdateChannel.Public };
                _appState.UpdateDiscordState(false, null, AccessibleChannels);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling authentication state change");
        }
    }

    private async Task LoadCachedChannelsAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            // A null array makes the null-conditional Length null, and null > 0 is false, so null
            // and empty both take the warning branch.
            if (settings.DiscordAccessibleChannels?.Length > 0)
            {
                AccessibleChannels = settings.DiscordAccessibleChannels;
                _logger.LogInformation("Loaded cached accessible channels: {Channels}",
                    string.Join(", ", AccessibleChannels));
            }
            else
            {
                _logger.LogWarning("No cached accessible channels found in settings");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load cached channels");
        }
    }

    /// <summary>
    /// Order of preference: server channels from a validated token, then channels saved in
    /// settings, then signing out. Example: token present but validation throws, settings hold two
    /// channels, so those two are used and app state keeps the current sign-in flag. With an empty
    /// token, validation is skipped and the saved channels are tried directly.
    /// </summary>
    private async Task RestoreAccessibleChannelsAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();

            // Always validate with server if we have a token to ensure we are not using stale local cache
            if (!string.IsNullOrEmpty(settings.DiscordAccessToken))
            {
                _logger.LogInformation("Validating token with server to get current channel permissions");
                try
                {
                    var response = await _discordAuthService!.ValidateTokenAsync();
                    // A null response counts as a failed validation and falls through to the saved
                    // channels rather than returning.
                    if (response != null)
                    {
                        AccessibleChannels = response.AllowedChannels;
                        _logger.LogInformation("Validated token and restored accessible channels from server: {Channels}",
                            string.Join(", ", AccessibleChannels));

                        // Ensure app state is updated with fresh data
                        _appState.UpdateDiscordState(true, DiscordUsername, AccessibleChannels);
                        return;
                    }
                    else
                    {
                        _logger.LogWarning("Token validation failed, will fall back to saved channels or re-auth");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to validate token with server, falling back to saved channels");
                }
            }

            // Fallback to saved channels if we have them (but API call failed)
            if (settings.DiscordAccessibleChannels?.Length > 0)
            {
                AccessibleChannels = settings.DiscordAccessibleChannels;
                _logger.LogInformation("Using cached accessible channels from settings: {Channels}",
                    string.Join(", ", AccessibleChannels));
                // Passes the current flag rather than true, since the server did not confirm the
                // token on this path.
                _appState.UpdateDiscordState(IsDiscordAuthenticated, DiscordUsername, AccessibleChannels);
            }
            else
            {
                // If validation failed AND we have no channels, sign out to force re-auth
                _logger.LogWarning("No accessible channels found and token validation failed. Signing out to force re-authentication.");
                // Reached when validation failed or no token was stored, and nothing is saved; if
                // this call throws, the outer catch keeps the sign-in flag but limits channels to
                // Public.
                await _discordAuthService!.SignOutAsync();
                AccessibleChannels = new[] { UpdateChannel.Public };
                SetStatusWarning("Please sign in with Discord again to access restricted channels");
                _appState.UpdateDiscordState(false, null, AccessibleChannels);
            }
        }
        catch (Exception ex)
        {
            // Also catches failures of LoadAsync itself, so settings that cannot be read still
            // leave the user with Public access.
            _logger.LogError(ex, "Failed to restore accessible channels, defaulting to Public only");
            AccessibleChannels = new[] { UpdateChannel.Public };
            _appState.UpdateDiscordState(IsDiscordAuthenticated, DiscordUsername, AccessibleChannels);
        }
    }

    /// <summary>
    /// The toolkit source generator turns each of these fields into a public property with change
    /// notification, for example IsDiscordAuthenticated.
    /// </summary>
    [ObservableProperty]
    private bool _isDiscordAuthenticated;

    [ObservableProperty]
    private string? _discordUsername;

    /// <summary>
    /// Starts as Public so the view and app state have a usable channel before any authentication.
    /// </summary>
    [ObservableProperty]
    private UpdateChannel[] _accessibleChannels = new[] { UpdateChannel.Public };

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The generator exposes this as LinkDiscordCommand.
    /// </summary>
    [RelayCommand]
    private async Task LinkDiscordAsync()
    {
        if (_discordAuthService == null)
        {
            SetStatusError("Discord auth service not available");
            return;
        }

        // Disposed when the method exits, after the finally block, so the operation ends on
        // success and on failure.
        using var operation = _appState.BeginOperation("Authenticating with Discord", "Discord");

        try
        {
            IsBusy = true;
            SetStatusInfo("Opening Discord authorization...");

            // If this throws, none of the properties below change, so the view keeps its previous
            // sign-in state.
            var response = await _discordAuthService.AuthenticateAsync();

            IsDiscordAuthenticated = true;
            DiscordUsername = response.User.Username;
            AccessibleChannels = response.AllowedChannels;

            SetStatusSuccess($"Authenticated as {DiscordUsername}");
            _logger.LogInformation("Discord authentication successful: {Username}", DiscordUsername);

            _appState.UpdateDiscordState(true, DiscordUsername, AccessibleChannels);
            _appState.PushNotification(new AppNotification(NotificationPriority.Success, $"Authenticated as {DiscordUsername}", "Discord", null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Discord authentication failed");
            SetStatusError($"Discord auth failed: {ex.Message}");
            _appState.PushNotification(new AppNotification(NotificationPriority.Error, $"Discord authentication failed: {ex.Message}", "Discord", null));
        }
        finally
        {
            // Reset here so the busy flag clears whatever the outcome.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike linking, a missing service is ignored silently here.
    /// </summary>
    [RelayCommand]
    private async Task SignOutDiscordAsync()
    {
        if (_discordAuthService == null)
            return;

        try
        {
            // Local state is cleared only after the service sign-out succeeds; on failure the view
            // still shows the user as signed in.
            await _discordAuthService.SignOutAsync();
            IsDiscordAuthenticated = false;
            DiscordUsername = null;
            AccessibleChannels = new[] { UpdateChannel.Public };

            SetStatusInfo("Signed out from Discord");
            _logger.LogInformation("Discord sign out successful");

            _appState.UpdateDiscordState(false, null, AccessibleChannels);
            _appState.PushNotification(new AppNotification(NotificationPriority.Info, "Signed out from Discord", "Discord", null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to sign out from Discord");
            SetStatusError($"Sign out failed: {ex.Message}");
            _appState.PushNotification(new AppNotification(NotificationPriority.Error, $"Sign out failed: {ex.Message}", "Discord", null));
        }
    }

    /// <summary>
    /// The four helpers set the message and its severity together so the two never disagree.
    /// </summary>
    private void SetStatusInfo(string message)
    {
        StatusMessage = message;
        StatusType = Core.Models.StatusType.Info;
    }

    private void SetStatusWarning(string message)
    {
        StatusMessage = message;
        StatusType = Core.Models.StatusType.Warning;
    }

    private void SetStatusError(string message)
    {
        StatusMessage = message;
        StatusType = Core.Models.StatusType.Error;
    }

    private void SetStatusSuccess(string message)
    {
        StatusMessage = message;
        StatusType = Core.Models.StatusType.Success;
    }

    public void Dispose()
    {
        Dispose(true);
        // Part of the dispose pattern; no finalizer is declared in this class.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Detaching the handler stops the service's delegate from holding a reference to this view
    /// model after disposal.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                if (_discordAuthService != null)
                {
                    _discordAuthService.AuthenticationStateChanged -= OnAuthenticationStateChanged;
                }
            }

            _disposed = true;
        }
    }
}
