using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BELVANOR.Launcher.Client.ViewModels;
using BELVANOR.Launcher.Client.Views;
using BELVANOR.Launcher.Core.Http;
using BELVANOR.Launcher.Core.Services;
using BELVANOR.Launcher.Core.State;
using BELVANOR.Launcher.UpdateService;
using BELVANOR.Shared.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BELVANOR.Launcher.Client;

/// <summary>
/// The application and its composition root.
/// </summary>
public partial class App : Application
{
    /// <summary>HttpClient for the update server; its requests carry the Discord Bearer token.</summary>
    private const string UpdateServerClient = "UpdateServer";

    /// <summary>HttpClient for the Discord code exchange and token check, without the auth handler.</summary>
    private const string DiscordClient = "Discord";

    private ServiceProvider? _services;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _services = CreateServices();
            var viewModel = _services.GetRequiredService<MainWindowViewModel>();
            var window = new MainWindow { DataContext = viewModel };

            // The tabs load once the window is on screen, so their notifications have a banner to show in.
            EventHandler? onOpened = null;
            onOpened = async (_, _) =>
            {
                window.Opened -= onOpened;
                await viewModel.InitializeAsync();
            };
            window.Opened += onOpened;

            desktop.MainWindow = window;
            desktop.Exit += (_, _) => _services.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Creates every service and view model of the launcher, one instance each. The update server's
    /// address is the stored <c>updateServerUrl</c>, read when the launcher starts.
    /// </summary>
    public static ServiceProvider CreateServices()
    {
        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Information));

        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IApplicationStateService, ApplicationStateService>();
        services.AddSingleton<IGameLauncherService, GameLauncherService>();
        services.AddSingleton<ISymlinkService, SymlinkService>();
        services.AddSingleton<IElevationService, ElevationService>();
        services.AddSingleton<IEnvironmentService, EnvironmentService>();
        services.AddSingleton<SyncOrchestrator>();
        services.AddSingleton<FileUnblockService>();
        services.AddOptions<UpdateOptions>();

        services.AddTransient<AuthenticationHandler>();
        services.AddHttpClient(DiscordClient);
        Uri? serverAddress = null;
        services.AddHttpClient(UpdateServerClient, client => client.BaseAddress = serverAddress)
            .AddHttpMessageHandler<AuthenticationHandler>();

        services.AddSingleton<IDiscordAuthService>(sp => ActivatorUtilities.CreateInstance<DiscordAuthService>(sp, CreateClient(sp, DiscordClient)));
        services.AddSingleton<IManifestService>(sp => ActivatorUtilities.CreateInstance<ManifestService>(sp, CreateClient(sp, UpdateServerClient)));
        services.AddSingleton<ILauncherUpdateService>(sp => ActivatorUtilities.CreateInstance<LauncherUpdateService>(sp, CreateClient(sp, UpdateServerClient)));
        services.AddSingleton<IUpdateService>(sp => ActivatorUtilities.CreateInstance<UpdateService.UpdateService>(sp, CreateClient(sp, UpdateServerClient)));

        services.AddSingleton<SetupTabViewModel>();
        services.AddSingleton<DiscordAuthTabViewModel>();
        services.AddSingleton<UpdatesTabViewModel>();
        services.AddSingleton<LaunchTabViewModel>();
        services.AddSingleton<MainWindowViewModel>();

        var provider = services.BuildServiceProvider();

        // The stored server address, with a trailing slash so relative API paths resolve under it. It
        // is read before any service starts, off the UI thread, so no settings lock is held by a
        // continuation waiting for the blocked UI thread.
        var settings = Task.Run(() => provider.GetRequiredService<ISettingsService>().LoadAsync()).GetAwaiter().GetResult();
        serverAddress = new Uri(settings.UpdateServerUrl.TrimEnd('/') + "/");
        return provider;
    }

    private static HttpClient CreateClient(IServiceProvider services, string name) =>
        services.GetRequiredService<IHttpClientFactory>().CreateClient(name);
}
