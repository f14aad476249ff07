using BELVANOR.Contracts;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Core.State;

/// <summary>
/// A high-level notification priority for display services to adapt.
/// Info: informational; Success: something completed; Warning: attention needed;
/// Error: failure that may need action.
/// </summary>
public enum NotificationPriority
{
    /// <summary>
    /// Info has underlying value 0, so it is what an unset field or default(NotificationPriority)
    /// holds; keep the lowest-urgency level first so a missing priority never reads as a problem.
    /// </summary>
    Info,
    /// <summary>
    /// Values follow declaration order (Info 0, Success 1, Warning 2, Error 3), so inserting or
    /// reordering members changes the number of every later member for any code that casts, stores
    /// or compares them as integers.
    /// </summary>
    Success,
    /// <summary>
    /// Warning is ranked below Error, so a comparison such as priority &gt;= Warning picks up both
    /// levels.
    /// </summary>
    Warning,
    /// <summary>
    /// Error is the highest value; any new, more severe level added after it keeps all existing
    /// numbers unchanged.
    /// </summary>
    Error
}

/// <summary>
/// Central application state manager for BELVANOR Launcher.
/// Manages global status messages, active operations tracking, notification queue, and Discord state.
/// </summary>
/// <remarks>
/// Operation lifetime is tracked via the IDisposable pattern.
/// Notifications are shown one at a time from a queue.
/// The interface can be mocked for unit testing.
/// </remarks>
public interface IApplicationStateService
{
    /// <summary>
    /// Gets the current global status message.
    /// </summary>
    /// <remarks>
    /// Default value is "Ready" on startup.
    /// </remarks>
    string GlobalStatusMessage { get; }

    /// <summary>
    /// Gets the current global status type (affects UI theming).
    /// </summary>
    /// <remarks>
    /// Default value is StatusType.Info on startup.
    /// </remarks>
    StatusType GlobalStatusType { get; }

    /// <summary>
    /// Event raised when global status message or type changes.
    /// </summary>
    event EventHandler<GlobalStatusChangedEventArgs>? GlobalStatusChanged;

    /// <summary>
    /// Sets the global status message with the specified type.
    /// </summary>
    /// <param name="message">Status message text to display in global status bar.</param>
    /// <param name="type">Status type that controls UI theming.</param>
    /// <remarks>
    /// Raises GlobalStatusChanged event to notify subscribers.
    /// </remarks>
    void SetGlobalStatus(string message, StatusType type);

    /// <summary>
    /// Clears the global status to default "Ready" state.
    /// </summary>
    /// <remarks>
    /// Equivalent to calling SetGlobalStatus("Ready", StatusType.Info).
    /// Typically called automatically when all operations complete.
    /// </remarks>
    void ClearGlobalStatus();

    /// <summary>
    /// Gets a read-only snapshot of currently active operations.
    /// </summary>
    /// <remarks>
    /// Thread-safe read operation with lock.
    /// Returns a snapshot (not a live reference) for safe iteration.
    /// </remarks>
    IReadOnlyList<OperationContext> ActiveOperations { get; }

    /// <summary>
    /// Event raised when an operation is added or removed from active operations.
    /// </summary>
    event EventHandler? ActiveOperationsChanged;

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
    OperationContext BeginOperation(string description, string sourceTab, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Gets the currently visible notification (null if none displayed).
    /// </summary>
    /// <remarks>
    /// Only one notification is displayed at a time (banner/modal).
    /// When this notification is dismissed, next in queue is shown.
    /// </remarks>
    AppNotification? CurrentNotification { get; }

    /// <summary>
    /// Event raised when CurrentNotification changes.
    /// </summary>
    event EventHandler<NotificationChangedEventArgs>? CurrentNotificationChanged;

    /// <summary>
    /// Pushes a new notification to the queue.
    /// </summary>
    /// <param name="notification">Notification instance to queue.</param>
    /// <remarks>
    /// Thread-safe operation with SemaphoreSlim protection.
    /// If no notification is currently displayed, immediately shows this one.
    /// </remarks>
    void PushNotification(AppNotification notification);

    /// <summary>
    /// Dismisses the currently displayed notification and shows next in queue.
    /// </summary>
    /// <remarks>
    /// Thread-safe operation.
    /// Cancels any pending auto-dismiss timer.
    /// If queue is empty, leaves CurrentNotification as null.
    /// </remarks>
    void DismissCurrentNotification();

    /// <summary>
    /// Gets whether user is currently authenticated with Discord OAuth2.
    /// </summary>
    /// <remarks>
    /// Read-only property updated via UpdateDiscordState.
    /// </remarks>
    bool IsDiscordAuthenticated { get; }

    /// <summary>
    /// Gets the authenticated Discord username (null if not authenticated).
    /// </summary>
    /// <remarks>
    /// Read-only property updated via UpdateDiscordState.
    /// </remarks>
    string? DiscordUsername { get; }

    /// <summary>
    /// Gets channels user has permission to access (based on Discord roles from UpdateServer).
    /// </summary>
    /// <remarks>
    /// Read-only property updated via UpdateDiscordState.
    /// Default value is [Public] when not authenticated.
    /// </remarks>
    UpdateChannel[] AvailableChannels { get; }

    /// <summary>
    /// Event raised when Discord-related state changes.
    /// </summary>
    event EventHandler<DiscordStateChangedEventArgs>? DiscordStateChanged;

    /// <summary>
    /// Updates Discord authentication state.
    /// </summary>
    /// <param name="isAuthenticated">Discord authentication status.</param>
    /// <param name="username">Authenticated username (null if not authenticated).</param>
    /// <param name="availableChannels">Channels user has permission to access.</param>
    void UpdateDiscordState(bool isAuthenticated, string? username, UpdateChannel[] availableChannels);
}
