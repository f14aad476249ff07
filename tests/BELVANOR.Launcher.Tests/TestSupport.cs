// Tests change process-wide environment variables (XDG_CONFIG_HOME, HOME) and the static
// ChannelPermissions map, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELVANOR.Launcher.Tests;

/// <summary>
/// A temporary folder that is deleted when the test ends.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("belvanor-test-").FullName;

    /// <summary>Writes a file under the folder, creating its parents, and returns its full path.</summary>
    public string Write(string relativePath, string content)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Where the launcher keeps its files during a test: XDG_CONFIG_HOME (settings) and HOME point
/// into a temporary folder, and the settings file starts with the given values.
/// </summary>
public sealed class LauncherHome : IDisposable
{
    private static readonly string[] Variables = ["XDG_CONFIG_HOME", "HOME", "PATH", "BELVANOR_DISCORD_CODE", "BELVANOR_DISCORD_STATE", "BELVANOR_STUB_CONTENT"];
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public TempFolder Folder { get; } = new();
    public string Home => System.IO.Path.Combine(Folder.Path, "home");

    /// <param name="settings">camelCase settings values.</param>
    public LauncherHome(Dictionary<string, object?>? settings = null)
    {
        var config = System.IO.Path.Combine(Folder.Path, "config");
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("HOME", Home);

        WriteSettings(settings ?? []);
    }

    /// <summary>Writes the settings file; updateServerUrl defaults to a closed local port.</summary>
    public void WriteSettings(Dictionary<string, object?> settings)
    {
        settings.TryAdd("updateServerUrl", "http://127.0.0.1:9");
        Folder.Write(System.IO.Path.Combine("config", "BELVANOR", "launcher-settings.json"), System.Text.Json.JsonSerializer.Serialize(settings));
    }

    /// <summary>Copies the stand-in game folder (stubs/game) here and returns its path.</summary>
    public string CopyGame() =>
        Repository.CopyFolder(System.IO.Path.Combine(Repository.Root, "stubs", "game"), System.IO.Path.Combine(Folder.Path, "game"));

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        Folder.Dispose();
    }
}

public static class Repository
{
    /// <summary>The checkout's root folder, the one that holds BELVANOR.sln.</summary>
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(System.IO.Path.Combine(folder.FullName, "BELVANOR.sln")))
            folder = folder.Parent ?? throw new InvalidOperationException("BELVANOR.sln not found");
        return folder.FullName;
    }

    /// <summary>Copies a folder's files, keeping their Unix modes, and returns the target.</summary>
    public static string CopyFolder(string source, string target)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = System.IO.Path.Combine(target, System.IO.Path.GetRelativePath(source, file));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
            File.SetUnixFileMode(copy, File.GetUnixFileMode(file));
        }

        return target;
    }

    /// <summary>Waits until a condition holds, checking every 100 ms, up to the timeout.</summary>
    public static async Task<bool> WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                return false;
            await Task.Delay(100);
        }

        return true;
    }
}
