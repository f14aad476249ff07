/*
 * Drives the launcher's Updates tab view model end to end against the shared test server fixture.
 * Each test first writes a fresh launcher home whose settings point at that server, then resolves
 * services from App.CreateServices and runs the view model's commands. Results are read back from
 * the view model, saved settings, the application state's notification and the file system. The
 * tests cover a full public install followed by a second check, a restricted channel without
 * sign-in, channel lists following Discord state, and automatic install on startup.
 */
using BELVANOR.Contracts;
using BELVANOR.Contracts.Services;
using BELVANOR.Launcher.Client;
using BELVANOR.Launcher.Client.ViewModels;
using BELVANOR.Launcher.Core.Services;
using BELVANOR.Launcher.Core.State;
using Microsoft.Extensions.DependencyInjection;

namespace BELVANOR.Launcher.Tests;

/// <summary>
/// The Updates tab, through the launcher's own composition root, against the stand-in server.
/// </summary>
[Collection("stand-in server")]
public class UpdatesTabTests(StandInServer server)
{
    /// <summary>
    /// Creates a launcher home with a copied game folder and returns that copy's path through game.
    /// One autoApply flag sets both startup checking and automatic applying, so only the test that
    /// passes true expects InitializeAsync to install.
    /// </summary>
    private static LauncherHome Home(StandInServer server, out string game, bool autoApply = false)
    {
        var home = new LauncherHome();
        game = home.CopyGame();
        home.WriteSettings(new()
        {
            ["updateServerUrl"] = server.Url,
            ["gamePath"] = game,
            ["channelStoragePath"] = Path.Combine(home.Folder.Path, "channels"),
            ["checkUpdatesOnStartup"] = autoApply,
            ["autoApplyUpdates"] = autoApply
        });
        return home;
    }

    [Fact]
    public async Task PublicChannel_ChecksInstallsLinksModsAndStoresTheVersion_ThenIsUpToDate()
    {
        using var home = Home(server, out var game);
        using var services = App.CreateServices();
        var updates = services.GetRequiredService<UpdatesTabViewModel>();
        await updates.InitializeAsync();
        var storage = Path.Combine(home.Folder.Path, "picked");
        // The handler answers the folder picker at once, so BrowseChannelStorageCommand moves
        // storage to "picked" before any check, and the saved settings later report this path.
        updates.ChannelStorageFolderPickerRequested += (_, _) => updates.CompleteChannelStorageFolderPicker(storage);
        await updates.BrowseChannelStorageCommand.ExecuteAsync(null);

        await updates.CheckForUpdatesCommand.ExecuteAsync(null);
        var manifest = updates.AvailableUpdate;
        Assert.Equal("1.0.0", manifest?.Version);
        await updates.InstallUpdateCommand.ExecuteAsync(null);

        // Installs go into a subfolder of the storage path named after the channel, here Public.
        var installPath = Path.Combine(storage, "Public");
        // Each manifest file is checked by recomputing its SHA-256 on disk and comparing it with
        // the manifest's hash.
        foreach (var file in manifest!.Files)
            Assert.Equal(file.Sha256, await ManifestComparisonService.CalculateSHA256Async(Path.Combine(installPath, file.Path)));
        // The game's BELVANOR module folder must be a link into the channel install, while the
        // Native module folder must still exist beside it.
        var link = new DirectoryInfo(Path.Combine(game, "Modules", "BELVANOR"));
        Assert.Equal(Path.Combine(installPath, "Modules", "BELVANOR"), link.LinkTarget);
        Assert.True(Directory.Exists(Path.Combine(game, "Modules", "Native")));
        var settings = await services.GetRequiredService<ISettingsService>().LoadAsync();
        Assert.Equal(("1.0.0", UpdateChannel.Public, storage), (settings.InstalledVersion, settings.ActiveChannel, settings.ChannelStoragePath));
        Assert.Equal(NotificationPriority.Success, services.GetRequiredService<IApplicationStateService>().CurrentNotification?.Priority);

        // A second check after installing 1.0.0 finds nothing newer, so no update is offered and
        // the status says up to date.
        await updates.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Null(updates.AvailableUpdate);
        Assert.Contains("up to date", updates.StatusMessage);
    }

    [Fact]
    public async Task RestrictedChannel_WithoutSignIn_FailsWithAnErrorAndStoresNothing()
    {
        using var home = Home(server, out var game);
        using var services = App.CreateServices();
        var updates = services.GetRequiredService<UpdatesTabViewModel>();
        await updates.InitializeAsync();
        // Dev is selected with no Discord sign-in.
        updates.SelectedChannel = UpdateChannel.Dev;

        await updates.CheckForUpdatesCommand.ExecuteAsync(null);
        await updates.InstallUpdateCommand.ExecuteAsync(null);

        Assert.Equal(NotificationPriority.Error, services.GetRequiredService<IApplicationStateService>().CurrentNotification?.Priority);
        // The check still yields a manifest, so the failure comes at install: settings keep a null
        // version and the Public channel, and no module link appears.
        Assert.NotNull(updates.AvailableUpdate);
        var settings = await services.GetRequiredService<ISettingsService>().LoadAsync();
        Assert.Equal((null, UpdateChannel.Public), (settings.InstalledVersion, settings.ActiveChannel));
        Assert.False(Directory.Exists(Path.Combine(game, "Modules", "BELVANOR")));
    }

    [Fact]
    public void Channels_FollowTheDiscordState_AndALostChannelFallsBackToPublic()
    {
        using var home = Home(server, out _);
        using var services = App.CreateServices();
        var updates = services.GetRequiredService<UpdatesTabViewModel>();
        var state = services.GetRequiredService<IApplicationStateService>();

        // Signing in grants Dev and Public, and the offered list keeps that order.
        state.UpdateDiscordState(true, "dev-tester", [UpdateChannel.Dev, UpdateChannel.Public]);
        updates.SelectedChannel = UpdateChannel.Dev;
        Assert.Equal([UpdateChannel.Dev, UpdateChannel.Public], updates.AvailableChannels);

        // Signing out leaves only Public, so the selected Dev is no longer offered and the
        // selection falls back to Public.
        state.UpdateDiscordState(false, null, [UpdateChannel.Public]);
        Assert.Equal([UpdateChannel.Public], updates.AvailableChannels);
        Assert.Equal(UpdateChannel.Public, updates.SelectedChannel);
    }

    [Fact]
    public async Task Start_WithAutoApply_ChecksAndInstallsTheSelectedChannel()
    {
        using var home = Home(server, out var game, autoApply: true);
        using var services = App.CreateServices();
        var updates = services.GetRequiredService<UpdatesTabViewModel>();

        // With autoApply on, initialization alone checks and installs, with no command run.
        await updates.InitializeAsync();

        Assert.Equal("1.0.0", updates.InstalledVersion);
        Assert.Equal("1.0.0", (await services.GetRequiredService<ISettingsService>().LoadAsync()).InstalledVersion);
        Assert.True(File.Exists(Path.Combine(home.Folder.Path, "channels", "Public", "Modules", "BELVANOR", "SubModule.xml")));
        Assert.NotNull(new DirectoryInfo(Path.Combine(game, "Modules", "BELVANOR")).LinkTarget);
    }
}
