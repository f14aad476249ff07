/*
 * Integration tests that sign in and install updates against the StandInServer fixture, which the
 * whole collection shares. Each test builds a LauncherHome whose settings point at the server and
 * sets the PATH, content and code variables that programs started by the launcher inherit.
 * LauncherHome restores those variables on dispose. The user id chosen decides the roles the
 * signed-in user has, and so which channels sign-in reports and which downloads succeed.
 */
using System.Net;
using BELVANOR.Contracts;
using BELVANOR.Contracts.Services;
using BELVANOR.Launcher.Client;
using BELVANOR.Launcher.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BELVANOR.Launcher.Tests;

/// <summary>
/// Discord sign-in, channel installs and the launcher self-update check of the launcher's own
/// services, as the composition root joins them, against the stand-in server.
/// </summary>
[Collection("stand-in server")]
public class StandInServerTests(StandInServer server)
{
    /// <summary>
    /// The server answers DevUser as dev-tester with the Dev channel and PlainUser with Public
    /// only, as the tests below assert.
    /// </summary>
    private const string DevUser = "100000000000000001";
    private const string PlainUser = "100000000000000002";

    /// <summary>Points the launcher at the server and the browser stand-in (stubs/bin first on PATH).</summary>
    private LauncherHome Home(string discordCode)
    {
        // This overrides the closed-port updateServerUrl that LauncherHome writes by default.
        var home = new LauncherHome(new() { ["updateServerUrl"] = server.Url });
        // The ':' separator follows the Unix PATH format, and programs in stubs/bin are found
        // before any installed ones.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repository.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("BELVANOR_STUB_CONTENT", server.Content);
        Environment.SetEnvironmentVariable("BELVANOR_DISCORD_CODE", discordCode);
        return home;
    }

    [Fact]
    public async Task DiscordSignIn_StoresTheToken_AndValidationReturnsTheUsersChannels()
    {
        using var home = Home(DevUser);
        using var services = App.CreateServices();
        var auth = services.GetRequiredService<IDiscordAuthService>();

        var response = await auth.AuthenticateAsync();

        Assert.True(auth.IsAuthenticated);
        Assert.Equal("dev-tester", response.User.Username);
        // A dev role gives Dev and Public but not Testing, in that order.
        Assert.Equal([UpdateChannel.Dev, UpdateChannel.Public], response.AllowedChannels);
        var settings = await services.GetRequiredService<ISettingsService>().LoadAsync();
        Assert.Equal((response.AccessToken, "dev-tester"), (settings.DiscordAccessToken, settings.DiscordUsername));

        // Validation reuses the stored token and reports the same channels.
        var validated = await auth.ValidateTokenAsync();
        Assert.Equal([UpdateChannel.Dev, UpdateChannel.Public], validated?.AllowedChannels);
    }

    [Fact]
    public async Task DiscordSignIn_WithAForgedState_Fails()
    {
        using var home = Home(DevUser);
        // A state value that differs from the one the launcher sent must abort sign-in before any
        // token is stored.
        Environment.SetEnvironmentVariable("BELVANOR_DISCORD_STATE", "forged");
        using var services = App.CreateServices();
        var auth = services.GetRequiredService<IDiscordAuthService>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.AuthenticateAsync());

        Assert.Contains("State mismatch", error.Message);
        Assert.False(auth.IsAuthenticated);
        Assert.Null((await services.GetRequiredService<ISettingsService>().LoadAsync()).DiscordAccessToken);
    }

    [Fact]
    public async Task DiscordSignIn_CancelledWhileWaitingForTheBrowser_StopsAndReleasesThePort()
    {
        using var home = Home(DevUser);
        // A browser that opens nothing, so no callback ever comes.
        var browser = home.Folder.Write(Path.Combine("browser", "xdg-open"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(browser) + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var services = App.CreateServices();
        var auth = services.GetRequiredService<IDiscordAuthService>();

        // Cancellation after 1 s must end the wait. WaitAsync caps the test at 10 s, and the
        // TimeoutException it would throw is not an OperationCanceledException, so a hang fails
        // the assertion.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => auth.AuthenticateAsync(cancel.Token).WaitAsync(TimeSpan.FromSeconds(10)));

        // HttpListener.Start fails if the prefix is still held, so starting it here proves that
        // sign-in released port 5555.
        using var listener = new HttpListener { Prefixes = { "http://localhost:5555/callback/" } };
        listener.Start();
        Assert.False(auth.IsAuthenticated);
    }

    [Fact]
    public async Task UpdateService_InstallsTheDevRelease_ThroughSignedUrls_ForAUserWithTheRole()
    {
        using var home = Home(DevUser);
        using var services = App.CreateServices();
        await services.GetRequiredService<IDiscordAuthService>().AuthenticateAsync();
        var updates = services.GetRequiredService<IUpdateService>();
        var installPath = Path.Combine(home.Folder.Path, "Dev");

        var manifest = await updates.CheckForUpdatesAsync(UpdateChannel.Dev, null);
        Assert.NotNull(manifest);
        Assert.True(await updates.ApplyUpdateAsync(manifest, installPath));

        Assert.True(await updates.VerifyInstallationAsync(manifest, installPath));
        // Beyond VerifyInstallationAsync, each installed file is hashed again independently and
        // compared with the manifest.
        foreach (var file in manifest.Files)
            Assert.Equal(file.Sha256, await ManifestComparisonService.CalculateSHA256Async(Path.Combine(installPath, file.Path)));
        Assert.True(File.Exists(Path.Combine(installPath, "Modules", "BELVANOR.DevTools", "readme.txt")));
    }

    [Fact]
    public async Task UpdateService_FailsTheDevRelease_ForAUserWithoutTheRole()
    {
        using var home = Home(PlainUser);
        using var services = App.CreateServices();
        var signIn = await services.GetRequiredService<IDiscordAuthService>().AuthenticateAsync();
        Assert.Equal([UpdateChannel.Public], signIn.AllowedChannels);
        var updates = services.GetRequiredService<IUpdateService>();
        var progress = new List<UpdateProgress>();

        // The manifest is used as returned, and the test expects the failure to come from
        // ApplyUpdateAsync rather than from the check.
        var manifest = await updates.CheckForUpdatesAsync(UpdateChannel.Dev, null);
        // SynchronousProgress records each report before Report returns, so progress.Last() is the
        // final report once the await completes. Progress<T> would post reports elsewhere and
        // could still be missing the last one at that point.
        var installed = await updates.ApplyUpdateAsync(manifest!, Path.Combine(home.Folder.Path, "Dev"), new SynchronousProgress<UpdateProgress>(progress.Add));

        Assert.False(installed);
        Assert.Equal(UpdateOperation.Failed, progress.Last().Operation);
        // No file from the release reaches the install folder.
        Assert.False(File.Exists(Path.Combine(home.Folder.Path, "Dev", "Modules", "BELVANOR", "SubModule.xml")));
    }

    [Fact]
    public async Task LauncherUpdateCheck_ReportsANewerVersion_AndNothingForTheSameVersion()
    {
        using var home = Home(DevUser);
        using var services = App.CreateServices();
        var launcherUpdates = services.GetRequiredService<ILauncherUpdateService>();
        // Build metadata after '+' and a pre-release tag after '-' are removed so Version.Parse
        // accepts the value; for example, 1.4.2-beta+abc becomes 1.4.2.
        var current = Version.Parse(launcherUpdates.GetCurrentVersion().Split('+')[0].Split('-')[0]);

        server.SetLauncherVersion(current.ToString());
        Assert.Null(await launcherUpdates.CheckForLauncherUpdateAsync());

        // Raising the major version by one, so that 1.4.2 gives 2.0.0, makes the offered version
        // newer, and the check returns it as a string.
        var newer = new Version(current.Major + 1, 0, 0).ToString();
        server.SetLauncherVersion(newer);
        Assert.Equal(newer, await launcherUpdates.CheckForLauncherUpdateAsync());
    }
}

/// <summary>An IProgress that records reports on the reporting thread.</summary>
internal sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// The callback is called directly, with no switch of thread or context.
    /// </summary>
    public void Report(T value) => report(value);
}
