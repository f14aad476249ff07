// Stand-in for the BELVANOR update server, for running and testing the launcher on one machine.
// It answers the URLs the launcher asks for (manifests, release files, signed download URLs,
// the Discord code exchange and token check, the launcher version and files) and computes each
// answer from its content folder and the request. Start it with
//   dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5080 [--content <folder>]
// The content folder defaults to the content/ copied beside the built server.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BELVANOR.Contracts;
using BELVANOR.Contracts.Auth;
using BELVANOR.Shared.Sync;
using Microsoft.Extensions.Logging.Abstractions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var content = Path.GetFullPath(app.Configuration["content"] ?? Path.Combine(AppContext.BaseDirectory, "content"));
var users = Users.Load(Path.Combine(content, "users.json"));
ChannelPermissions.Initialize(users.Roles.Dev, users.Roles.Testing, users.Roles.Patreon);
var signing = new Signing();
var generator = new ManifestGenerator(NullLogger<ManifestGenerator>.Instance);
app.Logger.LogInformation("Serving content from {Content}", content);

// Release manifests, generated from the release folder (ManifestService; HttpSyncSource asks for
// the latest one under /api/releases).
app.MapGet("/manifests/{channel}/{file}", (string channel, string file) =>
    file.EndsWith(".json") ? Manifest(channel, file[..^".json".Length]) : Task.FromResult(Results.NotFound()));
app.MapGet("/api/releases/{channel}/manifest", (string channel) => Manifest(channel, "latest"));

// Files of the latest release, unsigned, for channels open to everyone.
app.MapGet("/api/releases/{channel}/files/{**path}", (string channel, string path) =>
{
    if (!TryParseChannel(channel, out var parsed))
        return Results.NotFound();
    if (ChannelPermissions.RequiredRoles[parsed].Length > 0)
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    return ReleaseFile(channel, path);
});

// A signed, time-limited URL for one file of a restricted channel.
app.MapPost("/api/releases/{channel}/download-url", (string channel, string filePath, HttpRequest request) =>
{
    var user = Authenticate(request);
    if (user is null)
        return Results.Unauthorized();
    if (!TryParseChannel(channel, out var parsed))
        return Results.NotFound();
    if (!ChannelPermissions.CanAccessChannel(parsed, user.RoleIds))
        return Results.StatusCode(StatusCodes.Status403Forbidden);

    var expires = DateTimeOffset.UtcNow.AddMinutes(5);
    var signature = signing.Sign($"{channel}|{filePath}|{expires.ToUnixTimeSeconds()}");
    var url = $"{request.Scheme}://{request.Host}/api/signed/{channel}/{filePath}" +
              $"?expires={expires.ToUnixTimeSeconds()}&signature={Uri.EscapeDataString(signature)}";
    return Results.Json(new SignedDownloadUrlResponse { Url = url, ExpiresAt = expires.UtcDateTime });
});

app.MapGet("/api/signed/{channel}/{**path}", (string channel, string path, long expires, string signature) =>
{
    if (DateTimeOffset.FromUnixTimeSeconds(expires) < DateTimeOffset.UtcNow ||
        !signing.Verify($"{channel}|{path}|{expires}", signature))
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    return ReleaseFile(channel, path);
});

// Discord sign-in: the code names a user of users.json by id.
app.MapPost("/api/auth/discord/callback", (DiscordAuthRequest request) =>
{
    var user = users.Find(request.Code);
    return user is null ? Results.BadRequest(new { error = "invalid_grant" }) : Results.Json(AuthResponse(user));
});

app.MapGet("/api/auth/validate", (HttpRequest request) =>
{
    var user = Authenticate(request);
    return user is null ? Results.Unauthorized() : Results.Json(AuthResponse(user));
});

// Launcher self-update: launcher/<platform>/VERSION holds each platform's version.
app.MapGet("/api/launcher/version", () =>
{
    var platforms = new Dictionary<string, object>();
    var launcherFolder = Path.Combine(content, "launcher");
    foreach (var folder in Directory.Exists(launcherFolder) ? Directory.GetDirectories(launcherFolder) : [])
    {
        var versionFile = Path.Combine(folder, "VERSION");
        if (File.Exists(versionFile))
            platforms[Path.GetFileName(folder)] = new { version = File.ReadAllText(versionFile).Trim() };
    }

    return Results.Json(new { platforms });
});

app.MapGet("/api/launcher/{platform}/files/{name}", (string platform, string name) =>
    ContentFile(Path.Combine(content, "launcher", platform), name));

app.Run();

async Task<IResult> Manifest(string channel, string version)
{
    var folder = version == "latest" ? Releases.Latest(content, channel) : Releases.Folder(content, channel, version);
    if (folder is null || !Directory.Exists(folder))
        return Results.NotFound();

    var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f));
    return Results.Json(await generator.GenerateAsync(folder, files, Path.GetFileName(folder), channel.ToLowerInvariant()));
}

IResult ReleaseFile(string channel, string path)
{
    var folder = Releases.Latest(content, channel);
    return folder is null ? Results.NotFound() : ContentFile(folder, path);
}

// Serves a file below a folder; paths that leave the folder are not found.
IResult ContentFile(string folder, string relativePath)
{
    var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
    var full = Path.GetFullPath(Path.Combine(root, relativePath));
    if (!full.StartsWith(root, StringComparison.Ordinal) || !File.Exists(full))
        return Results.NotFound();
    return Results.File(full, "application/octet-stream");
}

User? Authenticate(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        return null;

    // Token: "<user id>.<expiry unix seconds>.<signature>"
    var parts = header["Bearer ".Length..].Split('.');
    if (parts.Length != 3 || !long.TryParse(parts[1], out var expires) ||
        DateTimeOffset.FromUnixTimeSeconds(expires) < DateTimeOffset.UtcNow ||
        !signing.Verify($"{parts[0]}.{parts[1]}", parts[2]))
        return null;
    return users.Find(parts[0]);
}

DiscordAuthResponse AuthResponse(User user)
{
    var expires = DateTimeOffset.UtcNow.AddHours(1);
    var payload = $"{user.Id}.{expires.ToUnixTimeSeconds()}";
    return new DiscordAuthResponse
    {
        AccessToken = $"{payload}.{signing.Sign(payload)}",
        RefreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
        ExpiresAt = expires.UtcDateTime,
        User = new DiscordUserInfo { Id = user.Id, Username = user.Username, Discriminator = "0", RoleIds = user.RoleIds },
        AllowedChannels = ChannelPermissions.GetAccessibleChannels(user.RoleIds)
    };
}

static bool TryParseChannel(string segment, out UpdateChannel channel)
{
    try
    {
        channel = UpdateChannelExtensions.FromUrlSegment(segment);
        return true;
    }
    catch (ArgumentException)
    {
        channel = default;
        return false;
    }
}

/// <summary>The users and role ids of content/users.json.</summary>
record Users(Roles Roles, User[] List)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Users Load(string path)
    {
        var file = JsonSerializer.Deserialize<UsersFile>(File.ReadAllText(path), Json)!;
        return new Users(file.Roles, file.Users);
    }

    public User? Find(string id) => List.FirstOrDefault(u => u.Id == id);

    private sealed record UsersFile(Roles Roles, User[] Users);
}

record Roles(ulong Dev, ulong Testing, ulong Patreon);

record User(string Id, string Username, ulong[] RoleIds);

/// <summary>Release folders: content/releases/&lt;channel&gt;/&lt;version&gt;/.</summary>
static class Releases
{
    public static string? Folder(string content, string channel, string version) =>
        Path.GetFileName(version) == version ? Path.Combine(content, "releases", channel.ToLowerInvariant(), version) : null;

    /// <summary>The release folder with the highest version, or null when the channel has none.</summary>
    public static string? Latest(string content, string channel)
    {
        var channelFolder = Path.Combine(content, "releases", channel.ToLowerInvariant());
        if (!Directory.Exists(channelFolder))
            return null;
        return Directory.GetDirectories(channelFolder)
            .OrderBy(d => Version.TryParse(Path.GetFileName(d), out var v) ? v : new Version(0, 0))
            .ThenBy(d => d, StringComparer.Ordinal)
            .LastOrDefault();
    }
}

/// <summary>HMAC-SHA256 signatures with a key made when the server starts.</summary>
sealed class Signing
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public string Sign(string data) => Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(data)));

    public bool Verify(string data, string signature) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Sign(data)), Encoding.UTF8.GetBytes(signature));
}
