using BELVANOR.Launcher.Core.Services;

namespace BELVANOR.Launcher.UpdateService;

/// <summary>
/// Reads the running environment from the DOTNET_ENVIRONMENT variable ("Production" when unset).
/// </summary>
public sealed class EnvironmentService : IEnvironmentService
{
    /// <inheritdoc />
    public string EnvironmentName { get; } =
        Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") is { Length: > 0 } name ? name : "Production";

    /// <inheritdoc />
    public bool IsDevelopment => string.Equals(EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase);
}
