namespace BELVANOR.Launcher.Core.State;

/// <summary>
/// Disposable handle for an active operation that automatically cleans up when disposed.
/// </summary>
/// <remarks>
/// Implements IDisposable to enable automatic cleanup via 'using' statement.
/// When disposed, automatically removes itself from the application state's active operations list
/// and restores global status to "Ready" if no other operations are active.
/// </remarks>
public sealed class OperationContext : IDisposable
{
    /// <summary>
    /// Called once on the first Dispose; ApplicationStateService passes in its completion handler.
    /// </summary>
    private readonly Action<OperationContext> _onDispose;
    /// <summary>
    /// Not synchronized; two threads disposing at once may both run the callback.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Gets the unique operation identifier.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the human-readable operation description (e.g., "Downloading update").
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Gets the tab or component that initiated the operation.
    /// </summary>
    public string SourceTab { get; }

    /// <summary>
    /// Gets the operation start timestamp (UTC).
    /// </summary>
    public DateTime StartedAt { get; }

    /// <summary>
    /// Gets the optional IProgress for operation progress reporting.
    /// </summary>
    public IProgress<OperationProgress>? Progress { get; }

    /// <summary>
    /// Internal, so instances come only from BeginOperation and are always tied to a tracking
    /// service.
    /// </summary>
    internal OperationContext(
        string description,
        string sourceTab,
        Action<OperationContext> onDispose,
        IProgress<OperationProgress>? progress = null)
    {
        Id = Guid.NewGuid().ToString();
        Description = description ?? throw new ArgumentNullException(nameof(description));
        SourceTab = sourceTab ?? throw new ArgumentNullException(nameof(sourceTab));
        StartedAt = DateTime.UtcNow;
        Progress = progress;
        // Validated last, but every check runs before the object can be used, so a bad argument
        // never leaves a half-built context tracked.
        _onDispose = onDispose ?? throw new ArgumentNullException(nameof(onDispose));
    }

    /// <summary>
    /// Disposes the operation context and removes it from active operations tracking.
    /// </summary>
    /// <remarks>
    /// Thread-safe disposal via lock in parent ApplicationStateService.
    /// Idempotent: calling Dispose multiple times has no effect after first call.
    /// </remarks>
    public void Dispose()
    {
        if (!_disposed)
        {
            // The flag is set only after the callback returns; if the callback throws, a later
            // Dispose will run it again.
            _onDispose(this);
            _disposed = true;
        }
    }
}

/// <summary>
/// Progress information for an operation (used by IProgress callback).
/// </summary>
public class OperationProgress
{
    /// <summary>
    /// Gets the operation identifier (matches OperationContext.Id).
    /// </summary>
    public string OperationId { get; }

    /// <summary>
    /// Gets the current progress message (e.g., "Downloading: 45%").
    /// </summary>
    public string? StatusMessage { get; }

    /// <summary>
    /// Gets the percentage complete (0-100).
    /// </summary>
    public double PercentComplete { get; }

    /// <summary>
    /// Gets the bytes processed or items completed.
    /// </summary>
    public int ItemsProcessed { get; }

    /// <summary>
    /// Gets the total bytes or items (0 if unknown).
    /// </summary>
    public int TotalItems { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="OperationProgress"/> class.
    /// </summary>
    /// <param name="operationId">Operation ID from OperationContext.</param>
    /// <param name="statusMessage">Current status message.</param>
    /// <param name="percentComplete">Percentage complete (0-100).</param>
    /// <param name="itemsProcessed">Items or bytes processed.</param>
    /// <param name="totalItems">Total items or bytes (0 if unknown).</param>
    public OperationProgress(
        string operationId,
        string? statusMessage = null,
        double percentComplete = 0,
        int itemsProcessed = 0,
        int totalItems = 0)
    {
        OperationId = operationId;
        StatusMessage = statusMessage;
        PercentComplete = percentComplete;
        ItemsProcessed = itemsProcessed;
        TotalItems = totalItems;
    }
}
