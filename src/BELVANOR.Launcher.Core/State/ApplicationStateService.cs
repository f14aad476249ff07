using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using BELVANOR.Contracts;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Core.State;

/// <summary>
/// Central application state manager for BELVANOR Launcher.
/// Manages global status messages, active operations tracking, notification queue, and Discord state.
/// </summary>
/// <remarks>
/// Active operations and the notification queue are protected by SemaphoreSlim.
/// Testability: ILogger<ApplicationStateService> can be mocked for unit testing.
/// </remarks>
public class ApplicationStateService : IApplicationStateService
{
    /// <summary>
    /// Used only for diagnostics; nothing in this class reads log output back.
    /// </summary>
    private readonly ILogger<ApplicationStateService> _logger;

    // Thread synchronization
    private readonly SemaphoreSlim _operationsLock = new(1, 1);
    /// <summary>
    /// Separate from the operations lock, so queuing a notification never waits on operation
    /// bookkeeping and the reverse.
    /// </summary>
    private readonly SemaphoreSlim _notificationsLock = new(1, 1);

    // Global status fields
    private string _globalStatusMessage = "Ready";
    /// <summary>
    /// Status fields are written without a lock; readers on other threads may see a message paired
    /// with the previous type for a moment.
    /// </summary>
    private StatusType _globalStatusType = StatusType.Info;

    // Active operations tracking
    private readonly List<OperationContext> _activeOperations = new();

    // Notification queue
    private readonly Queue<AppNotification> _notificationQueue = new();
    /// <summary>
    /// Non-null exactly while a notification is on screen; PushNotification uses null to decide
    /// whether to show the new one at once.
    /// </summary>
    private AppNotification? _currentNotification;
    /// <summary>
    /// One timer is shared by all notifications; each shown notification re-arms it, and a manual
    /// dismissal disarms it.
    /// </summary>
    private readonly Timer _notificationTimer;

    // Discord state
    private bool _isDiscordAuthenticated;
    private string? _discordUsername;
    /// <summary>
    /// Starts as a single Public entry, so AvailableChannels is never null before the first
    /// UpdateDiscordState call.
    /// </summary>
    private UpdateChannel[] _availableChannels = new[] { UpdateChannel.Public }; // Default to public

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationStateService"/> class.
    /// </summary>
    /// <param name="logger">Logger for diagnostics.</param>
    public ApplicationStateService(ILogger<ApplicationStateService> logger)
    {
        _logger = logger;
        // Created with both due time and period set to Infinite, so it stays idle until
        // ShowNextNotification arms it.
        _notificationTimer = new Timer(OnNotificationTimerTick, null, Timeout.Infinite, Timeout.Infinite);
    }

    #region Global Status Management

    /// <summary>
    /// Gets the current global status message.
    /// </summary>
    /// <remarks>
    /// Thread-safe read-only access.
    /// Default value is "Ready" on startup.
    /// </remarks>
    public string GlobalStatusMessage => _globalStatusMessage;

    /// <summary>
    /// Gets the current global status type (affects UI theming).
    /// </summary>
    /// <remarks>
    /// Thread-safe read-only access.
    /// Default value is StatusType.Info on startup.
    /// </remarks>
    public StatusType GlobalStatusType => _globalStatusType;

    /// <summary>
    /// Event raised when global status message or type changes.
    /// </summary>
    public event EventHandler<GlobalStatusChangedEventArgs>? GlobalStatusChanged;

    /// <summary>
    /// Sets the global status message with the specified type.
    /// </summary>
    /// <param name="message">Status message text to display in global status bar.</param>
    /// <param name="type">Status type that controls UI theming.</param>
    /// <remarks>
    /// Raises GlobalStatusChanged event to notify subscribers.
    /// Logs status change at Debug level (doesn't spam logs).
    /// </remarks>
    public void SetGlobalStatus(string message, StatusType type)
    {
        // The message and type are stored before the event is raised, so handlers reading
        // GlobalStatusMessage see the new value.
        _globalStatusMessage = message;
        _globalStatusType = type;

        _logger.LogDebug("Global status changed: {Message} ({Type})", message, type);

        // Raised on the caller's thread, which may be a timer or worker thread when this is
        // reached through operation completion. Operations raise it while holding the
        // operations lock, so handlers must not read ActiveOperations.
        GlobalStatusChanged?.Invoke(this, new GlobalStatusChangedEventArgs(message, type));
    }

    /// <summary>
    /// Clears the global status to default "Ready" state.
    /// </summary>
    /// <remarks>
    /// Equivalent to calling SetGlobalStatus("Ready", StatusType.Info).
    /// Typically called automatically when all operations complete.
    /// </remarks>
    public void ClearGlobalStatus()
    {
        // Always raises GlobalStatusChanged, even when the status is already "Ready".
        SetGlobalStatus("Ready", StatusType.Info);
    }

    #endregion

    #region Active Operations Tracking

    /// <summary>
    /// Gets a read-only snapshot of currently active operations.
    /// </summary>
    /// <remarks>
    /// Thread-safe read operation with lock.
    /// Returns a snapshot (not a live reference) for safe iteration.
    /// </remarks>
    public IReadOnlyList<OperationContext> ActiveOperations
    {
        get
        {
            // Blocks synchronously; calling this getter from inside a lock-holding section of this
            // class would deadlock, because the semaphore is not reentrant.
            _operationsLock.Wait();
            try
            {
                // The copy is made under the lock, so callers can iterate it while operations are
                // being added or removed.
                return _activeOperations.ToImmutableList();
            }
            finally
            {
                _operationsLock.Release();
            }
        }
    }

    /// <summary>
    /// Event raised when an operation is added or removed from active operations.
    /// </summary>
    public event EventHandler? ActiveOperationsChanged;

    /// <summary>
    /// Begins a new operation and returns an IDisposable handle for automatic cleanup.
    /// </summary>
    /// <param name="description">Human-readable description (e.g., "Downloading update").</param>
    /// <param name="sourceTab">Tab or component name (e.g., "Updates", "Settings").</param>
    /// <param name="progress">Optional IProgress for operation progress reporting.</param>
    /// <returns>IDisposable handle that automatically removes operation when disposed.</returns>
    /// <exception cref="ArgumentNullException">Thrown when description or sourceTab is null.</exception>
    /// <remarks>
    /// Thread-safe operation with SemaphoreSlim protection.
    /// Sets global status to operation description for the first operation.
    /// The returned OperationContext should be disposed when operation completes (typically via 'using' statement).
    /// </remarks>
    public OperationContext BeginOperation(string description, string sourceTab, IProgress<OperationProgress>? progress = null)
    {
        // The context throws ArgumentNullException for a null description or sourceTab before any
        // lock is taken, so a failed call leaves the list unchanged.
        var context = new OperationContext(description, sourceTab, OnOperationCompleted, progress);

        _operationsLock.Wait();
        try
        {
            _activeOperations.Add(context);

            _logger.LogInformation("Operation started: {Description} (Source: {SourceTab}, ID: {OperationId})",
                description, sourceTab, context.Id);

            // Update global status to operation description
            if (_activeOperations.Count == 1)
            {
                // Count is read under the lock, so of two operations starting together exactly
                // the first sees a count of 1.
                SetGlobalStatus(description, StatusType.Info);
            }
        }
        finally
        {
            _operationsLock.Release();
        }

        // Raised after the lock is released, so handlers may read ActiveOperations without
        // deadlocking.
        ActiveOperationsChanged?.Invoke(this, EventArgs.Empty);

        return context;
    }

    /// <summary>
    /// Runs from OperationContext.Dispose on whichever thread disposes the handle.
    /// </summary>
    private void OnOperationCompleted(OperationContext context)
    {
        _operationsLock.Wait();
        try
        {
            // Remove compares by reference; a context that is not in the list is silently ignored,
            // but the completion is still logged.
            _activeOperations.Remove(context);

            // Duration is measured on UTC wall time, e.g. started at 10:00:00.0 and finished at
            // 10:00:02.5 is logged as 2.5s.
            var duration = DateTime.UtcNow - context.StartedAt;
            _logger.LogInformation("Operation completed: {Description} (Duration: {Duration:F1}s, ID: {OperationId})",
                context.Description, duration.TotalSeconds, context.Id);

            // Restore "Ready" status when all operations complete; the list is read under the
            // lock, so no other operation begins or ends in between.
            if (_activeOperations.Count == 0)
            {
                // When operations remain, the status falls back to the oldest remaining one (index
                // 0), not the one started most recently.
                ClearGlobalStatus();
            }
            else if (_activeOperations.Count > 0)
            {
                // Update global status to most recent operation
                SetGlobalStatus(_activeOperations[0].Description, StatusType.Info);
            }
        }
        finally
        {
            _operationsLock.Release();
        }

        // Raised outside the lock for the same reason as in BeginOperation.
        ActiveOperationsChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Notification Queue

    /// <summary>
    /// Gets the currently visible notification (null if none displayed).
    /// </summary>
    /// <remarks>
    /// Thread-safe read operation.
    /// Only one notification is displayed at a time (banner/modal).
    /// When this notification is dismissed, next in queue is shown.
    /// </remarks>
    public AppNotification? CurrentNotification => _currentNotification;

    /// <summary>
    /// Event raised when CurrentNotification changes.
    /// </summary>
    public event EventHandler<NotificationChangedEventArgs>? CurrentNotificationChanged;

    /// <summary>
    /// Pushes a new notification to the queue.
    /// </summary>
    /// <param name="notification">Notification instance to queue.</param>
    /// <remarks>
    /// Thread-safe operation with SemaphoreSlim protection.
    /// If no notification is currently displayed, immediately shows this one.
    /// </remarks>
    public void PushNotification(AppNotification notification)
    {
        // ShowNextNotification is called while this lock is held, so CurrentNotificationChanged
        // handlers run inside it and must not call back into the notification methods.
        _notificationsLock.Wait();
        try
        {
            _notificationQueue.Enqueue(notification);

            _logger.LogInformation("Notification queued: {Message} (Priority: {Priority}, ID: {NotificationId})",
                notification.Message, notification.Priority, notification.Id);

            // If nothing is currently displayed, show this one immediately
            if (_currentNotification == null)
            {
                // Only the first push into an idle state shows something; later pushes wait in
                // FIFO order whatever their priority.
                ShowNextNotification();
            }
        }
        finally
        {
            _notificationsLock.Release();
        }
    }

    /// <summary>
    /// Dismisses the currently displayed notification and shows next in queue.
    /// </summary>
    /// <remarks>
    /// Thread-safe operation.
    /// Cancels any pending auto-dismiss timer.
    /// If queue is empty, leaves CurrentNotification as null.
    /// </remarks>
    public void DismissCurrentNotification()
    {
        // The timer callback also lands here, so a timer tick and a user dismissal are serialized
        // by this lock.
        _notificationsLock.Wait();
        try
        {
            if (_currentNotification != null)
            {
                // When nothing is shown, the call does nothing, so a late timer tick after a
                // manual dismissal is harmless.
                _logger.LogDebug("Notification dismissed: {NotificationId}", _currentNotification.Id);

                _currentNotification = null;
                // Subscribers see a null notification first and then, if the queue is not empty,
                // the next one straight after.
                CurrentNotificationChanged?.Invoke(this, new NotificationChangedEventArgs(null));

                // Cancel auto-dismiss timer
                _notificationTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // Show next notification if queue has items
                ShowNextNotification();
            }
        }
        finally
        {
            _notificationsLock.Release();
        }
    }

    /// <summary>
    /// The caller must hold _notificationsLock; this method reads and changes the queue and current
    /// notification without locking.
    /// </summary>
    private void ShowNextNotification()
    {
        if (_notificationQueue.Count > 0)
        {
            _currentNotification = _notificationQueue.Dequeue();

            _logger.LogDebug("Notification displayed: {Message} (Priority: {Priority}, ID: {NotificationId})",
                _currentNotification.Message, _currentNotification.Priority, _currentNotification.Id);

            // Raised while the lock is held.
            CurrentNotificationChanged?.Invoke(this, new NotificationChangedEventArgs(_currentNotification));

            // Start auto-dismiss timer if configured
            if (_currentNotification.AutoDismiss)
            {
                // Warning and Error notifications leave the timer disarmed, so they remain until
                // DismissCurrentNotification is called.
                _notificationTimer.Change(_currentNotification.AutoDismissDelayMs, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread, so notification events raised from here do not arrive on the
    /// UI thread.
    /// </summary>
    private void OnNotificationTimerTick(object? state)
    {
        DismissCurrentNotification();
    }

    #endregion

    #region Discord State

    /// <summary>
    /// Gets whether user is currently authenticated with Discord OAuth2.
    /// </summary>
    /// <remarks>
    /// Read-only property updated via UpdateDiscordState.
    /// Not thread-safe.
    /// </remarks>
    public bool IsDiscordAuthenticated => _isDiscordAuthenticated;

    /// <summary>
    /// Gets the authenticated Discord username (null if not authenticated).
    /// </summary>
    /// <remarks>
    /// Read-only property updated via UpdateDiscordState.
    /// Not thread-safe.
    /// </remarks>
    public string? DiscordUsername => _discordUsername;

    /// <summary>
    /// Gets channels user has permission to access (based on Discord roles from UpdateServer).
    /// </summary>
    /// <remarks>
    /// Read-only property updated via UpdateDiscordState.
    /// Default value is [Public] when not authenticated.
    /// Not thread-safe.
    /// </remarks>
    public UpdateChannel[] AvailableChannels => _availableChannels;

    /// <summary>
    /// Event raised when Discord-related state changes.
    /// </summary>
    public event EventHandler<DiscordStateChangedEventArgs>? DiscordStateChanged;

    /// <summary>
    /// Updates Discord authentication state.
    /// </summary>
    /// <param name="isAuthenticated">Discord authentication status.</param>
    /// <param name="username">Authenticated username (null if not authenticated).</param>
    /// <param name="availableChannels">Channels user has permission to access.</param>
    /// <remarks>
    /// Expected to be called from UI thread only.
    /// Raises DiscordStateChanged event for UI components that display authentication status.
    /// </remarks>
    public void UpdateDiscordState(bool isAuthenticated, string? username, UpdateChannel[] availableChannels)
    {
        // Channels are compared element by element and in order, so the same set in a different
        // order counts as a change.
        if (_isDiscordAuthenticated == isAuthenticated &&
            _discordUsername == username &&
            _availableChannels.SequenceEqual(availableChannels))
        {
            return; // No change
        }

        _isDiscordAuthenticated = isAuthenticated;
        _discordUsername = username;
        // Keeps the caller's array reference; later changes to that array show up through
        // AvailableChannels.
        _availableChannels = availableChannels;

        // A null username is logged as the text "null" so the log line keeps its shape.
        _logger.LogInformation(
            "Discord state updated: Authenticated={IsAuthenticated}, Username={Username}, Channels={Channels}",
            isAuthenticated, username ?? "null", string.Join(", ", availableChannels));

        DiscordStateChanged?.Invoke(this, new DiscordStateChangedEventArgs(isAuthenticated, username, availableChannels));
    }

    #endregion
}
