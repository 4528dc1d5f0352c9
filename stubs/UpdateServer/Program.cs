// A stand-in for the launcher's update server (its backend), for running the launcher locally.
// Serves releases from folders on disk; every answer is computed from the files on each request:
//   {releases}/{environment}/game/release.json       {"version":"0.1.0","build_number":1}
//   {releases}/{environment}/game/files/**           the game's files
//   {releases}/{environment}/launcher/...            the same for a launcher release (optional)
// Start: dotnet run --project stubs/UpdateServer -- --port 5080 [--releases DIR] [--telemetry FILE.jsonl]
// dotnet run starts it in the project folder, so the default --releases is this folder's releases/
// and a relative path given is taken from there too; the telemetry file defaults to the temp folder.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
int port = builder.Configuration.GetValue("port", 5080);
string releasesRoot = Path.GetFullPath(builder.Configuration["releases"] ?? "releases");
string telemetryFile = Path.GetFullPath(builder.Configuration["telemetry"] ?? Path.Combine(Path.GetTempPath(), "updateserver-telemetry.jsonl"));
string downloadBaseUrl = $"http://127.0.0.1:{port}/files";

builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

var app = builder.Build();
var telemetryLock = new object();

// One short console line per request, so a human can follow what the launcher fetched.
app.Use(async (context, next) =>
{
    await next(context);
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
});

app.MapPost("/launcher/check_for_update", (CheckRequest request) =>
{
    string? environmentDir = EnvironmentDir(request.Environment);
    if (environmentDir is null || !File.Exists(Path.Combine(environmentDir, "game", "release.json")))
        return Results.NotFound(new { error = $"no game release for environment '{request.Environment}'" });

    var game = ReadRelease(Path.Combine(environmentDir, "game"));
    var launcher = File.Exists(Path.Combine(environmentDir, "launcher", "release.json"))
        ? ReadRelease(Path.Combine(environmentDir, "launcher"))
        : null;

    return Results.Ok(new CheckResponse(
        new GameManifest(1, game.Version, request.Platform ?? "", game.Files, downloadBaseUrl, game.BuildNumber),
        launcher is null ? null : new LauncherManifest(1, launcher.Version, launcher.Files, downloadBaseUrl, launcher.BuildNumber)));
});

app.MapGet("/files/{sha256}", (string sha256) =>
{
    if (!Directory.Exists(releasesRoot)) return Results.NotFound();
    foreach (string path in Directory.EnumerateFiles(releasesRoot, "*", SearchOption.AllDirectories))
    {
        // Only files inside a release's files/ folder are served.
        string relative = Path.GetRelativePath(releasesRoot, path).Replace('\\', '/');
        string[] parts = relative.Split('/');
        if (parts.Length < 4 || parts[2] != "files") continue;
        if (Sha256Of(path) == sha256.ToLowerInvariant())
            return Results.File(path, "application/octet-stream");
    }
    return Results.NotFound();
});

app.MapPost("/v1/telemetry/launcher", async (HttpRequest request) =>
{
    JsonArray records;
    try
    {
        using var gzip = new GZipStream(request.Body, CompressionMode.Decompress);
        var body = await JsonNode.ParseAsync(gzip);
        records = body?["records"] as JsonArray ?? throw new JsonException("no records array");
    }
    catch (Exception ex) when (ex is InvalidDataException or JsonException)
    {
        return Results.BadRequest(new { error = "body is not gzip-compressed JSON with a records array" });
    }

    lock (telemetryLock)
    {
        File.AppendAllLines(telemetryFile, records.Select(record => record?.ToJsonString() ?? "null"));
    }
    Console.WriteLine($"  telemetry: {records.Count} record(s) appended to {telemetryFile}");
    return Results.Ok(new { rejected = Array.Empty<object>() });
});

Console.WriteLine($"Update server stand-in: releases from {releasesRoot}, telemetry to {telemetryFile}");
app.Run();

// The environment's folder, or null when the name is empty or is not a folder of the releases root.
string? EnvironmentDir(string? environment)
{
    if (string.IsNullOrEmpty(environment) || !Directory.Exists(releasesRoot)) return null;
    return Directory.GetDirectories(releasesRoot).FirstOrDefault(dir => Path.GetFileName(dir) == environment);
}

static Release ReadRelease(string releaseDir)
{
    var info = JsonNode.Parse(File.ReadAllText(Path.Combine(releaseDir, "release.json")))!;
    string filesDir = Path.Combine(releaseDir, "files");
    var files = Directory.Exists(filesDir)
        ? Directory.EnumerateFiles(filesDir, "*", SearchOption.AllDirectories)
            .Select(path => new ManifestFile(
                Path.GetRelativePath(filesDir, path).Replace('\\', '/'),
                Sha256Of(path),
                new FileInfo(path).Length))
            .OrderBy(file => file.Path, StringComparer.Ordinal)
            .ToList()
        : [];
    return new Release((string)info["version"]!, (int?)info["build_number"], files);
}

static string Sha256Of(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexStringLower(SHA256.HashData(stream));
}

record CheckRequest(string? Platform, string? LauncherPlatform, string? Environment, string? ClientVersion);
record CheckResponse(GameManifest Game, LauncherManifest? Launcher);
record GameManifest(int SchemaVersion, string Version, string Platform, List<ManifestFile> Files, string DownloadBaseUrl, int? BuildNumber);
record LauncherManifest(int SchemaVersion, string Version, List<ManifestFile> Files, string DownloadBaseUrl, int? BuildNumber);
record ManifestFile(string Path, string Sha256, long Size);
record Release(string Version, int? BuildNumber, List<ManifestFile> Files);
