/*
 * Integration tests that resolve view models from App.CreateServices, the launcher's real
 * container. LauncherHome is created before the services so that HOME and XDG_CONFIG_HOME already
 * point into a temp folder. The tests cover game detection, browsing to a folder, starting the
 * game with a module load order, and the main window mirroring the application state's status and
 * notifications.
 */
using BELVANOR.Launcher.Client;
using BELVANOR.Launcher.Client.ViewModels;
using BELVANOR.Launcher.Core.Models;
using BELVANOR.Launcher.Core.Services;
using BELVANOR.Launcher.Core.State;
using Microsoft.Extensions.DependencyInjection;

namespace BELVANOR.Launcher.Tests;

/// <summary>
/// The Setup and Launch tabs and the main window, through the launcher's own composition root.
/// </summary>
public class LauncherStartTests
{
    [Fact]
    public async Task SetupTab_DetectsTheGameInTheSteamLibrary_AndStoresIt()
    {
        using var home = new LauncherHome();
        // The copied game is placed under HOME in the Steam library layout, which is where
        // detection looks for it.
        var game = Path.Combine(home.Home, ".steam", "steam", "steamapps", "common", "Mount & Blade II Bannerlord");
        // Directory.Move needs the target's parent folders to exist already.
        Directory.CreateDirectory(Path.GetDirectoryName(game)!);
        Directory.Move(home.CopyGame(), game);
        using var services = App.CreateServices();
        var setup = services.GetRequiredService<SetupTabViewModel>();

        await setup.InitializeAsync();

        Assert.Equal(game, setup.GamePath);
        Assert.Equal(Path.Combine(game, "Modules"), setup.ModulesPath);
        // Detection also persists the path, which is read back here through the settings service.
        Assert.Equal(game, (await services.GetRequiredService<ISettingsService>().LoadAsync()).GamePath);
        Assert.Equal(NotificationPriority.Success, services.GetRequiredService<IApplicationStateService>().CurrentNotification?.Priority);
    }

    [Fact]
    public async Task SetupTab_BrowsingToAFolderThatIsNotAGame_NotifiesAnErrorAndStoresNothing()
    {
        using var home = new LauncherHome();
        using var services = App.CreateServices();
        var setup = services.GetRequiredService<SetupTabViewModel>();
        var notAGame = Directory.CreateDirectory(Path.Combine(home.Folder.Path, "not-a-game")).FullName;
        // The picker request is answered synchronously with a folder that has no game files, so
        // the command proceeds without any UI.
        setup.FolderPickerRequested += (_, _) => setup.CompleteFolderPicker(notAGame);

        await setup.BrowseGamePathCommand.ExecuteAsync(null);

        var notification = services.GetRequiredService<IApplicationStateService>().CurrentNotification;
        Assert.Equal(NotificationPriority.Error, notification?.Priority);
        Assert.Equal(StatusType.Error, setup.StatusType);
        // GamePath stays null because LauncherHome wrote settings that hold only updateServerUrl.
        Assert.Null((await services.GetRequiredService<ISettingsService>().LoadAsync()).GamePath);
    }

    [Fact]
    public async Task LaunchTab_StartsTheGameWithTheModuleLoadOrder()
    {
        using var home = new LauncherHome();
        var game = home.CopyGame();
        // An empty BELVANOR module folder is enough for it to join the load order after Native.
        Directory.CreateDirectory(Path.Combine(game, "Modules", "BELVANOR"));
        using var services = App.CreateServices();
        var launch = services.GetRequiredService<LaunchTabViewModel>();
        await launch.InitializeAsync();
        launch.GamePath = game;
        launch.ModPath = Path.Combine(home.Folder.Path, "mods");

        await launch.LaunchGameCommand.ExecuteAsync(null);

        // The started program is expected to write its arguments to this file. The wait allows up
        // to 10 s and reports StatusMessage if the file never appears.
        var argsFile = Path.Combine(game, "bin", "Win64_Shipping_Client", "launch-args.txt");
        Assert.True(await Repository.WaitUntil(() => File.Exists(argsFile), TimeSpan.FromSeconds(10)), launch.StatusMessage);
        // Modules are joined with '*' between _MODULES_ markers in dependency order: the library
        // modules first, then Native, then BELVANOR.
        Assert.Equal(
            ["/disableautogenexceptions", "/singleplayer",
             "_MODULES_*Bannerlord.Harmony*Bannerlord.ButterLib*Bannerlord.UIExtenderEx*Bannerlord.MBOptionScreen*Native*BELVANOR*_MODULES_"],
            File.ReadAllLines(argsFile));
        // A successful launch also stores the game path.
        Assert.Equal(game, (await services.GetRequiredService<ISettingsService>().LoadAsync()).GamePath);
    }

    [Fact]
    public void MainWindow_FollowsTheAppStatesStatusAndNotifications()
    {
        using var home = new LauncherHome();
        using var services = App.CreateServices();
        var window = services.GetRequiredService<MainWindowViewModel>();
        var state = services.GetRequiredService<IApplicationStateService>();

        // Inside the using block one operation is active. Leaving the block ends it, and the
        // window falls back to Ready.
        using (state.BeginOperation("Installing", "Updates"))
        {
            Assert.Equal(("Installing", 1, true), (window.GlobalStatusMessage, window.ActiveOperationCount, window.HasActiveOperations));
        }
        Assert.Equal(("Ready", 0), (window.GlobalStatusMessage, window.ActiveOperationCount));

        state.PushNotification(new AppNotification(NotificationPriority.Warning, "Administrator rights required"));
        Assert.Equal("Administrator rights required", window.CurrentNotification?.Message);
        Assert.True(window.HasNotification);

        // The window's command clears the state's current notification, and the window's
        // properties follow that change.
        window.DismissNotificationCommand.Execute(null);
        Assert.Null(window.CurrentNotification);
        Assert.False(window.HasNotification);
    }
}
