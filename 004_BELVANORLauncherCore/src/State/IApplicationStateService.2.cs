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
/// Central, process-lifetime service that tracks application-wide state so
/// background services and ViewModels can update it without being tied to any
/// particular UI surface.
/// </summary>
public interface IApplicationStateService
{
    /// <summary>Gets the current global (headline) status message.</summary>
    string GlobalStatusMessage { get; }

    /// <summary>Gets the type of the current global status message.</summary>
    StatusType GlobalStatusType { get; }

    /// <summary>Raised whenever the global status changes.</summary>
    event EventHandler<GlobalStatusChangedEventArgs> GlobalStatusChanged;

    /// <summary>
    /// Sets the global status message.
    /// </summary>
    void SetGlobalStatus(string message, StatusType type);

    /// <summary>Clears the global status.</summary>
    void ClearGlobalStatus();

    /// <summary>
    /// Begins tracking a long-running operation.  Returns an
    /// <see cref="OperationContext"/> that the caller should dispose when the
    /// operation completes (or is cancelled).  An optional
    /// <paramref name="progress"/> report can be supplied.
    /// </summary>
    OperationContext BeginOperation(string description, string sourceTab,
        IProgress<OperationProgress>? progress = null);

    /// <summary>Gets a snapshot of all currently active operations.</summary>
    IReadOnlyList<OperationContext> ActiveOperations { get; }

    /// <summary>Raised whenever the set of active operations changes.</summary>
    event EventHandler? ActiveOperationsChanged;

    /// <summary>
    /// Pushes a notification for display.
    /// </summary>
    void PushNotification(AppNotification notification);

    /// <summary>Gets the notification currently displayed, or null if none.</summary>
    AppNotification? CurrentNotification { get; }

    /// <summary>Raised whenever the displayed notification changes.</summary>
    event EventHandler<NotificationChangedEventArgs>? CurrentNotificationChanged;

    /// <summary>
    /// Dismisses the current notification without replacing it with another.
    /// </summary>
    void DismissCurrentNotification();

    /// <summary>Gets a value indicating whether Discord is currently authenticated.</summary>
    bool IsDiscordAuthenticated { get; }

    /// <summary>Gets the username of the currently authenticated Discord user.</summary>
    string DiscordUsername { get; }

    /// <summary>Gets the update channels available for the currently authenticated Discord user.</summary>
    UpdateChannel[] AvailableChannels { get; }

    /// <summary>Raised whenever the Discord authentication state changes.</summary>
    event EventHandler<DiscordStateChangedEventArgs>? DiscordStateChanged;

    /// <summary>
    /// Updates the Discord authentication state.
    /// </summary>
    void UpdateDiscordState(bool isAuthenticated, string username, UpdateChannel[] availableChannels);
}
