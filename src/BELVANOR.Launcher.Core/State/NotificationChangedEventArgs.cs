namespace BELVANOR.Launcher.Core.State;

/// <summary>
/// Event arguments for when the current notification changes.
/// </summary>
public class NotificationChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the new current notification (null if notification was dismissed).
    /// </summary>
    public AppNotification? Notification { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="NotificationChangedEventArgs"/> class.
    /// </summary>
    /// <param name="notification">New current notification (null if dismissed).</param>
    public NotificationChangedEventArgs(AppNotification? notification)
    {
        // A null value means the banner was cleared, not that the event carries no data.
        Notification = notification;
    }
}
