/*
 * Hosts the four tab view models, picks the displayed tab from SelectedTabIndex, and mirrors the
 * shared application state (global status, active operation count, current notification) into
 * bindable properties. The constructor subscribes to the three state events and then reads the
 * current values, so state set before construction is also shown. InitializeAsync starts every
 * tab's initialization at once and waits for all of them.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BELVANOR.Launcher.Core.State;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Client.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IApplicationStateService _appState;
    private readonly ILogger<MainWindowViewModel> _logger;

    public SetupTabViewModel SetupTab { get; }
    public DiscordAuthTabViewModel DiscordTab { get; }
    public UpdatesTabViewModel UpdatesTab { get; }
    public LaunchTabViewModel LaunchTab { get; }

    /// <summary>
    /// Index 3 maps to LaunchTab in the switch below; the field initializer does not run
    /// OnSelectedTabIndexChanged, so the constructor sets CurrentContent itself.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex = 3; // Start with Launch tab

    [ObservableProperty]
    private ViewModelBase? _currentContent;

    [ObservableProperty]
    private string _globalStatusMessage = "Ready";

    [ObservableProperty]
    private StatusType _globalStatusType = StatusType.Info;

    [ObservableProperty]
    private int _activeOperationCount;

    [ObservableProperty]
    private AppNotification? _currentNotification;
    
    /// <summary>
    /// These computed properties raise no notifications of their own; the matching Update methods
    /// raise them by hand.
    /// </summary>
    public bool HasActiveOperations => ActiveOperationCount > 0;
    public bool HasNotification => CurrentNotification != null;

    public MainWindowViewModel(
        SetupTabViewModel setupTab,
        DiscordAuthTabViewModel discordTab,
        UpdatesTabViewModel updatesTab,
        LaunchTabViewModel launchTab,
        IApplicationStateService appState,
        ILogger<MainWindowViewModel> logger)
    {
        SetupTab = setupTab;
        DiscordTab = discordTab;
        UpdatesTab = updatesTab;
        LaunchTab = launchTab;
        _appState = appState;
        _logger = logger;
        
        // Set initial content
        CurrentContent = LaunchTab;

        // Subscribe to global state changes
        _appState.GlobalStatusChanged += OnGlobalStatusChanged;
        _appState.ActiveOperationsChanged += OnActiveOperationsChanged;
        _appState.CurrentNotificationChanged += OnCurrentNotificationChanged;

        // Initialize from current state
        UpdateGlobalStatus();
        // Reading after subscribing fills in values that existed before this view model was built.
        UpdateActiveOperations();
        UpdateCurrentNotification();
    }

    private void OnGlobalStatusChanged(object? sender, GlobalStatusChangedEventArgs e)
    {
        // Takes the values from the event arguments rather than rereading _appState.
        GlobalStatusMessage = e.Message;
        GlobalStatusType = e.Type;
    }

    private void OnActiveOperationsChanged(object? sender, EventArgs e)
    {
        UpdateActiveOperations();
    }

    private void OnCurrentNotificationChanged(object? sender, NotificationChangedEventArgs e)
    {
        // The auto-dismiss timer raises this on a pool thread; bound properties change on the UI thread.
        if (Dispatcher.UIThread.CheckAccess()) UpdateCurrentNotification();
        else Dispatcher.UIThread.Post(UpdateCurrentNotification);
    }

    private void UpdateGlobalStatus()
    {
        GlobalStatusMessage = _appState.GlobalStatusMessage;
        GlobalStatusType = _appState.GlobalStatusType;
    }

    private void UpdateActiveOperations()
    {
        // The count is reread from the operation list on each change rather than tracked by
        // increments.
        ActiveOperationCount = _appState.ActiveOperations.Count;
        OnPropertyChanged(nameof(HasActiveOperations));
    }

    private void UpdateCurrentNotification()
    {
        CurrentNotification = _appState.CurrentNotification;
        OnPropertyChanged(nameof(HasNotification));
    }

    [RelayCommand]
    private void DismissNotification()
    {
        // The shown notification changes only when the app state raises
        // CurrentNotificationChanged.
        _appState.DismissCurrentNotification();
    }

    public async Task InitializeAsync()
    {
        try
        {
            _logger.LogInformation("Initializing main window tabs");

            // The tabs initialize concurrently; if any throws, the awaited WhenAll rethrows only
            // after every task has finished, and the catch below logs it.
            await Task.WhenAll(
                SetupTab.InitializeAsync(),
                DiscordTab.InitializeAsync(),
                UpdatesTab.InitializeAsync(),
                LaunchTab.InitializeAsync()
            );

            _logger.LogInformation("All tabs initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing tabs");
        }
    }

    // Handle tab index changes to switch content
    partial void OnSelectedTabIndexChanged(int value)
    {
        // Any index outside 0 to 3, such as -1, falls back to LaunchTab.
        CurrentContent = value switch
        {
            0 => SetupTab,
            1 => DiscordTab,
            2 => UpdatesTab,
            3 => LaunchTab,
            _ => LaunchTab
        };
        
        _logger.LogDebug("Switched to tab index {Index}", value);
    }
}
