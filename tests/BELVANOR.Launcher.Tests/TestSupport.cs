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
