using BELVANOR.Contracts;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Core.State;

/// <summary>
/// Represents a user-facing notification banner/modal in the launcher UI.
/// </summary>
/// <remarks>
/// Notifications use a queue-based model for visual cohesion. Only one notification is displayed at a time
/// (banner or modal). When dismissed, the next queued notification is shown. Only Info and Success
/// notifications auto-dismiss; others require user acknowledgment.
/// </remarks>
public class AppNotification
{
    /// <summary>
    /// Gets the unique notification identifier for dismissal.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the notification priority (affects visual styling and auto-dismiss behavior).
    /// </summary>
    public NotificationPriority Priority { get; }

    /// <summary>
    /// Gets the human-readable notification message displayed to user.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Gets the notification creation timestamp (UTC).
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Gets the tab or component that triggered the notification.
    /// </summary>
    public string? SourceTab { get; }

    /// <summary>
    /// Gets the optional text for action button.
    /// </summary>
    public string? ActionLabel { get; }

    /// <summary>
    /// Gets the optional callback executed when user clicks the action button.
    /// </summary>
    public Action? Action { get; }

    /// <summary>
    /// Gets whether this notification auto-dismisses (Info/Success only; Warning/Error require manual dismissal).
    /// </summary>
    public bool AutoDismiss => Priority == NotificationPriority.Info || Priority == NotificationPriority.Success;

    /// <summary>
    /// Gets the auto-dismiss delay in milliseconds (default: 5000ms for Info, 3000ms for Success).
    /// </summary>
    public int AutoDismissDelayMs => Priority switch
    {
        NotificationPriority.Info => 5000,
        NotificationPriority.Success => 3000,
        _ => 0 // No auto-dismiss for Warning/Error
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="AppNotification"/> class.
    /// </summary>
    /// <param name="priority">Notification priority (affects visual styling and auto-dismiss).</param>
    /// <param name="message">Human-readable notification message.</param>
    /// <param name="sourceTab">Optional tab or component that triggered notification (e.g., "Launch", "Settings").</param>
    /// <param name="actionLabel">Optional text for action button (null if no action button).</param>
    /// <param name="action">Optional callback executed when user clicks action button.</param>
    public AppNotification(
        NotificationPriority priority,
        string message,
        string? sourceTab = null,
        string? actionLabel = null,
        Action? action = null)
    {
        // A new GUID per instance, so identical messages pushed twice are still told apart.
        Id = Guid.NewGuid().ToString();
        Priority = priority;
        // Only the message is required; priority is not range-checked.
        Message = message ?? throw new ArgumentNullException(nameof(message));
        Timestamp = DateTime.UtcNow;
        SourceTab = sourceTab;
        ActionLabel = actionLabel;
        Action = action;
    }
}
