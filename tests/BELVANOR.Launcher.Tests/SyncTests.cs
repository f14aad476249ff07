/*
 * Tests for the file sync pipeline. ManifestGenerator builds a release manifest from a folder,
 * ManifestComparisonService compares manifests, and SyncOrchestrator copies files from an
 * IFileSyncSource to a FileSystemSyncDestination. FolderSource serves bytes straight from a temp
 * folder, and ManifestOf hashes the same folder, so a test can change the source after hashing to
 * make the two disagree. Results are checked through counts, reported failures and the files
 * written.
 */
using System.Diagnostics;
using BELVANOR.Contracts;
using BELVANOR.Contracts.Services;
using BELVANOR.Contracts.Services.Sync;
using BELVANOR.Contracts.Services.Sync.Abstractions;
using BELVANOR.Launcher.UpdateService;
using BELVANOR.Launcher.UpdateService.Providers;
using BELVANOR.Shared.Sync;
using Microsoft.Extensions.Logging.Abstractions;

namespace BELVANOR.Launcher.Tests;

/// <summary>A sync source that reads files from a local folder.</summary>
internal sealed class FolderSource(string root) : IFileSyncSource
{
    /// <summary>
    /// Each read opens the file on disk at call time, so content changed after the manifest was
    /// made is what gets served.
    /// </summary>
    public Task<Stream> ReadFileAsync(string relativePath, CancellationToken cancellationToken = default) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(root, relativePath)));

    /// <summary>
    /// These tests hand manifests to the orchestrator directly, so this member only throws.
    /// </summary>
    public Task<ReleaseManifest> GetManifestAsync(string channel, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}

public class SyncTests
{
    private static readonly ManifestGenerator Generator = new(NullLogger<ManifestGenerator>.Instance);
    private static readonly SyncOrchestrator Orchestrator = new(NullLogger<SyncOrchestrator>.Instance);

    /// <summary>
    /// Every file below the folder is listed as a relative path and hashed as version 1.0.0 on the
    /// public channel.
    /// </summary>
    private static Task<ReleaseManifest> ManifestOf(string folder) =>
        Generator.GenerateAsync(folder,
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)),
            "1.0.0", "public");

    private static FileSystemSyncDestination Destination(string folder) =>
        new(folder, 4096, NullLogger<FileSystemSyncDestination>.Instance,
            new FileUnblockService(NullLogger<FileUnblockService>.Instance));

    [Fact]
    public async Task ManifestGenerator_SortsPaths_WithForwardSlashes_LowercaseHashes_AndSkipsMissingFiles()
    {
        using var folder = new TempFolder();
        folder.Write("z.txt", "zed");
        folder.Write(Path.Combine("mods", "a", "a.txt"), "abc");

        // missing.txt has no file behind it and is dropped. The nested path is given with the
        // platform separator.
        var manifest = await Generator.GenerateAsync(folder.Path,
            ["z.txt", Path.Combine("mods", "a", "a.txt"), "missing.txt"], "2.0.0", "dev");

        // Paths come out with forward slashes and sorted, so mods/a/a.txt comes before z.txt.
        Assert.Equal(["mods/a/a.txt", "z.txt"], manifest.Files.Select(f => f.Path));
        // The digest is compared as lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", manifest.Files[0].Sha256);
        // Size is the byte length of the three-character content.
        Assert.Equal(3, manifest.Files[0].Size);
        Assert.Equal(("2.0.0", "dev"), (manifest.Version, manifest.Channel));
    }

    [Fact]
    public void CompareManifests_FindsNewChangedObsoleteAndUnchanged()
    {
        // This local function hides System.IO.File inside the method.
        FileManifest File(string path, string hash) => new() { Path = path, Size = 1, Sha256 = hash };
        var remote = new ReleaseManifest
        {
            Version = "1", Channel = "public", ReleaseDate = DateTimeOffset.UtcNow, MinLauncherVersion = "1.0.0",
            Files = [File("new", "n"), File("changed", "c2"), File("same", "s")]
        };
        // Local state is a map from path to hash.
        var local = new Dictionary<string, string> { ["changed"] = "c1", ["same"] = "s", ["obsolete"] = "o" };

        var comparison = ManifestComparisonService.CompareManifests(remote, local);

        // "new" is absent locally, and "changed" has c1 against the remote c2, so both are synced
        // in remote order. "obsolete" exists only locally and is marked for deletion, while "same"
        // matches and counts as unchanged.
        Assert.Equal(["new", "changed"], comparison.FilesToSync.Select(f => f.Path));
        Assert.Equal(["obsolete"], comparison.FilesToDelete);
        Assert.Equal(1, comparison.UnchangedCount);
    }

    [Fact]
    public async Task SyncAsync_WritesAndVerifiesEveryFile()
    {
        using var source = new TempFolder();
        using var target = new TempFolder();
        source.Write("root.txt", "root");
        source.Write(Path.Combine("Modules", "BELVANOR", "SubModule.xml"), "<Module/>");
        var manifest = await ManifestOf(source.Path);

        var result = await Orchestrator.SyncAsync(new FolderSource(source.Path), Destination(target.Path),
            manifest, "public", new SyncOptions(), new Progress<SyncProgress>());

        Assert.True(result.Success, result.ErrorMessage);
        // Both files are transferred, including the nested one, whose parent folders the target
        // did not have before.
        Assert.Equal(2, result.FilesTransferred);
        Assert.Equal("<Module/>", File.ReadAllText(Path.Combine(target.Path, "Modules", "BELVANOR", "SubModule.xml")));
        Assert.Equal("root", File.ReadAllText(Path.Combine(target.Path, "root.txt")));
    }

    [Fact]
    public async Task SyncAsync_FailsWhenSourceBytesDoNotMatchTheManifest()
    {
        using var source = new TempFolder();
        using var target = new TempFolder();
        source.Write("file.txt", "original");
        var manifest = await ManifestOf(source.Path);
        // "tampered" has the same eight-byte length as "original", so only the hash check can
        // catch the change.
        source.Write("file.txt", "tampered");

        var result = await Orchestrator.SyncAsync(new FolderSource(source.Path), Destination(target.Path),
            manifest, "public", new SyncOptions());

        Assert.False(result.Success);
        // Exactly one failure is reported, and it names the file.
        Assert.Equal("file.txt", Assert.Single(result.Failures).FilePath);
    }

    [Fact]
    public async Task SyncAsync_WithRemoteManifest_DeletesObsoleteFilesAndSkipsUnchanged()
    {
        using var source = new TempFolder();
        using var target = new TempFolder();
        source.Write("keep.txt", "same");
        source.Write("new.txt", "new");
        target.Write("keep.txt", "same");
        target.Write("old.txt", "old");

        var result = await Orchestrator.SyncAsync(new FolderSource(source.Path), Destination(target.Path),
            await ManifestOf(source.Path), "public", new SyncOptions { DeleteObsoleteFiles = true },
            remoteManifest: await ManifestOf(target.Path));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal((1, 1, 1), (result.FilesTransferred, result.FilesSkipped, result.FilesDeleted));
        Assert.False(File.Exists(Path.Combine(target.Path, "old.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(target.Path, "new.txt")));
    }

    [Fact]
    public async Task SyncAsync_WithBandwidthCap_TakesAtLeastTheTimeTheCapAllows()
    {
        using var source = new TempFolder();
        using var target = new TempFolder();
        source.Write("big.bin", new string('x', 60_000));
        var stopwatch = Stopwatch.StartNew();

        var result = await Orchestrator.SyncAsync(new FolderSource(source.Path), Destination(target.Path),
            await ManifestOf(source.Path), "public", new SyncOptions { MaxBytesPerSecond = 100_000 });

        Assert.True(result.Success, result.ErrorMessage);
        // 60,000 bytes at 100,000 bytes per second need at least 0.6 s.
        Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(0.6), $"took {stopwatch.Elapsed}");
        Assert.Equal(60_000, new FileInfo(Path.Combine(target.Path, "big.bin")).Length);
    }

    [Fact]
    public async Task FileSystemSyncDestination_RefusesPathsThatLeaveItsFolder()
    {
        using var target = new TempFolder();
        // The destination is rooted one level below target.Path, so ../escaped.txt would land
        // directly in target.Path.
        var destination = Destination(Path.Combine(target.Path, "install"));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            destination.WriteFileAsync("../escaped.txt", new MemoryStream([1, 2, 3])));
        // The refusal comes before any bytes are written.
        Assert.False(File.Exists(Path.Combine(target.Path, "escaped.txt")));
    }
}
