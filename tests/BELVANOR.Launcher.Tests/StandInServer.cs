/*
 * An xUnit collection fixture that runs the update server as a separate dotnet process, shared by
 * every test in its collection. The constructor copies the server's content folder into a temp
 * folder, picks a free loopback port, starts the built server DLL and polls the launcher version
 * endpoint until it answers. Tests then rewrite files under Content to change what the server
 * offers. Dispose kills the process before deleting the folder, so the files are no longer in use
 * when they are removed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BELVANOR.Launcher.Tests;

/// <summary>
/// Starts the stand-in update server (stubs/UpdateServer) on 127.0.0.1 with a copy of its content,
/// once for the tests of the "stand-in server" collection.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;
    private readonly TempFolder _folder = new();

    public string Url { get; }
    public string Content { get; }

    public StandInServer()
    {
        Content = Repository.CopyFolder(Path.Combine(Repository.Root, "stubs", "UpdateServer", "content"), Path.Combine(_folder.Path, "content"));

        // Port 0 asks the OS for a free port, which is released again so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        // The server is built beside the tests, in the same configuration.
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = testOutput.Parent!.Name;
        var server = Path.Combine(Repository.Root, "stubs", "UpdateServer", "bin", configuration, testOutput.Name, "UpdateServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { server, "--urls", Url, "--content", Content },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Both streams are drained with empty handlers so the child's output pipes never fill up
        // and stall it.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var client = new HttpClient();
        // The endpoint is polled every 100 ms for up to 60 s. Connection errors arrive wrapped in
        // AggregateException from .Result, and an exited process fails at once instead of waiting
        // out the timeout.
        var ready = Repository.WaitUntil(() =>
        {
            try { return client.GetAsync($"{Url}/api/launcher/version").Result.IsSuccessStatusCode; }
            catch (AggregateException) { return _process.HasExited ? throw new InvalidOperationException("stand-in server exited") : false; }
        }, TimeSpan.FromSeconds(60)).Result;
        if (!ready)
            throw new TimeoutException($"stand-in server did not answer on {Url}");
    }

    /// <summary>Sets the launcher version the server offers for this platform.</summary>
    public void SetLauncherVersion(string version) =>
        File.WriteAllText(Path.Combine(Content, "launcher", "linux", "VERSION"), version);

    public void Dispose()
    {
        // The whole tree is killed because dotnet hosts the server.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _folder.Dispose();
    }
}

[CollectionDefinition("stand-in server")]
public class StandInServerCollection : ICollectionFixture<StandInServer>;
