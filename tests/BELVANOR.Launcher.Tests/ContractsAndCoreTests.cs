/*
 * Unit tests for the contracts and core services, built without the launcher's composition root:
 * channel access by role id, URL segment round trips for each update channel, settings persistence
 * under XDG_CONFIG_HOME, and the application state's operation status and notification queue.
 * ChannelPermissions is static, so each Initialize call replaces the role map for every later call
 * in the process.
 */
using BELVANOR.Contracts;
using BELVANOR.Contracts.Auth;
using BELVANOR.Launcher.Core.Models;
using BELVANOR.Launcher.Core.State;
using BELVANOR.Launcher.UpdateService;
using Microsoft.Extensions.Logging.Abstractions;

namespace BELVANOR.Launcher.Tests;

public class ContractsAndCoreTests
{
    [Fact]
    public void ChannelPermissions_GrantRestrictedChannelsOnlyToTheirRoles()
    {
        // Role ids 11, 22 and 33 map to the dev, testing and patreon channels, and the assertions
        // below show that Public needs no role at all.
        ChannelPermissions.Initialize(devRoleId: 11, testingRoleId: 22, patreonRoleId: 33);

        Assert.True(ChannelPermissions.CanAccessChannel(UpdateChannel.Dev, [11]));
        Assert.False(ChannelPermissions.CanAccessChannel(UpdateChannel.Dev, [22]));
        // The channel list is compared in order: a testing role yields Testing before Public, and
        // an empty role list still yields Public.
        Assert.Equal([UpdateChannel.Testing, UpdateChannel.Public], ChannelPermissions.GetAccessibleChannels([22]));
        Assert.Equal([UpdateChannel.Public], ChannelPermissions.GetAccessibleChannels([]));

        // A role left at zero in the configuration keeps its channel locked.
        ChannelPermissions.Initialize(devRoleId: 0, testingRoleId: 22, patreonRoleId: 33);
        Assert.Equal([UpdateChannel.Public], ChannelPermissions.GetAccessibleChannels([]));
        // With the dev role id at zero, a user whose role list contains 0 still cannot reach Dev,
        // so zero never acts as a matching role.
        Assert.False(ChannelPermissions.CanAccessChannel(UpdateChannel.Dev, [0]));
    }

    [Fact]
    public void UpdateChannelExtensions_RoundTripEveryChannel()
    {
        // Every enum value must map to a segment that maps back to the same value.
        foreach (var channel in Enum.GetValues<UpdateChannel>())
            Assert.Equal(channel, UpdateChannelExtensions.FromUrlSegment(channel.ToUrlSegment()));

        // An unknown segment throws ArgumentException rather than falling back to a default
        // channel.
        Assert.Throws<ArgumentException>(() => UpdateChannelExtensions.FromUrlSegment("mainline"));
    }

    [Fact]
    public async Task SettingsService_SavesAndLoadsFromTheConfigFolder()
    {
        using var config = new TempFolder();
        // SettingsService resolves its file under XDG_CONFIG_HOME, so pointing the variable at the
        // temp folder keeps the test away from the user's real settings.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config.Path);
        try
        {
            using var writer = new SettingsService(NullLogger<SettingsService>.Instance);
            var settings = await writer.LoadAsync();
            settings.GamePath = "/games/bannerlord";
            settings.Channel = UpdateChannel.Dev;
            await writer.SaveAsync(settings);

            // A second instance reads the file itself, so the round trip cannot rely on anything
            // the writer instance holds.
            using var reader = new SettingsService(NullLogger<SettingsService>.Instance);
            var loaded = await reader.LoadAsync();

            Assert.Equal(Path.Combine(config.Path, "BELVANOR", "launcher-settings.json"), reader.SettingsFilePath);
            Assert.Equal(("/games/bannerlord", UpdateChannel.Dev), (loaded.GamePath, loaded.Channel));
            // The stored JSON uses camelCase property names.
            Assert.Contains("\"gamePath\"", File.ReadAllText(reader.SettingsFilePath));

            // A file that is locked for one load gives defaults for that load only.
            using var later = new SettingsService(NullLogger<SettingsService>.Instance);
            // FileShare.None takes an exclusive lock, which is released when this stream is
            // disposed, before the next load.
            using (new FileStream(later.SettingsFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Null((await later.LoadAsync()).GamePath);
            Assert.Equal("/games/bannerlord", (await later.LoadAsync()).GamePath);
        }
        finally
        {
            // Clearing the variable keeps later tests from resolving settings into the deleted
            // temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
    }

    [Fact]
    public void ApplicationState_StatusFollowsOperations()
    {
        var state = new ApplicationStateService(NullLogger<ApplicationStateService>.Instance);

        // BeginOperation returns a handle, and disposing it ends that operation.
        var first = state.BeginOperation("Downloading", "Updates");
        var second = state.BeginOperation("Detecting", "Setup");
        // With two operations running, the global message comes from the earliest one still
        // active.
        Assert.Equal(("Downloading", 2), (state.GlobalStatusMessage, state.ActiveOperations.Count));

        first.Dispose();
        // Ending the first operation hands the message to the next active one.
        Assert.Equal("Detecting", state.GlobalStatusMessage);
        second.Dispose();
        // With no operations left, the status resets to Ready with the Info type.
        Assert.Equal(("Ready", StatusType.Info, 0), (state.GlobalStatusMessage, state.GlobalStatusType, state.ActiveOperations.Count));
    }

    [Fact]
    public async Task ApplicationState_QueuesNotifications_DismissesThem_AndInfoDismissesItself()
    {
        var state = new ApplicationStateService(NullLogger<ApplicationStateService>.Instance);
        var shown = new List<string?>();
        // Each CurrentNotificationChanged event records the message now shown, or null when
        // nothing is shown.
        state.CurrentNotificationChanged += (_, e) => shown.Add(e.Notification?.Message);

        state.PushNotification(new AppNotification(NotificationPriority.Warning, "first"));
        // Notifications queue: the Error pushed second waits behind the Warning rather than
        // replacing it.
        state.PushNotification(new AppNotification(NotificationPriority.Error, "second"));
        Assert.Equal("first", state.CurrentNotification?.Message);
        state.DismissCurrentNotification();
        Assert.Equal("second", state.CurrentNotification?.Message);
        state.DismissCurrentNotification();
        Assert.Null(state.CurrentNotification);

        state.PushNotification(new AppNotification(NotificationPriority.Info, "info"));
        // Info notifications clear themselves. The notification is still shown after 4 s and gone
        // by 6 s, so the dismissal delay lies between the two.
        await Task.Delay(4000);
        Assert.Equal("info", state.CurrentNotification?.Message);
        await Task.Delay(2000);
        Assert.Null(state.CurrentNotification);
        // Trace: pushing first shows it, and pushing second raises nothing. Each dismissal raises
        // null before the next queued item appears. Info appears on push, and its automatic
        // dismissal raises the final null.
        Assert.Equal(["first", null, "second", null, "info", null], shown);
    }
}
