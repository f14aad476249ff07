using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Core.State;

/// <summary>
/// Event arguments for when the global status message changes.
/// </summary>
public class GlobalStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the new global status message.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Gets the new global status type.
    /// </summary>
    public StatusType Type { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="GlobalStatusChangedEventArgs"/> class.
    /// </summary>
    /// <param name="message">New status message.</param>
    /// <param name="type">New status type.</param>
    public GlobalStatusChangedEventArgs(string message, StatusType type)
    {
        // Plain value holder; the message is not checked for null here.
        Message = message;
        Type = type;
    }
}
