/*
 * Serves the launcher's update, download and telemetry calls from memory by standing in as the
 * HttpClient's handler, so no request leaves the process. A test edits Games and Launchers per
 * environment, and each check_for_update builds its manifests from them on the spot. File URLs in
 * those manifests carry each file's SHA-256, which the /files/ branch looks up across every
 * release. Downloads and Telemetry record what the launcher fetched and sent, for the test to
 * assert on.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RalmeRio.Tests;

/// <summary>
/// The launcher's update server inside the test: releases held in memory per environment, answered
/// the way the launcher reads them, with every download and telemetry record counted.
/// </summary>
internal sealed class FakeUpdateServer : HttpMessageHandler
{
    public const string BaseUrl = "http://updates.test";

    /// <summary>
    /// Each server starts with a production game at 0.1.0, build 1; a check for any other
    /// environment gets 404 until the test adds one.
    /// </summary>
    public Dictionary<string, Release> Games { get; } = new() { ["production"] = Release.Game("0.1.0", 1) };

    /// <summary>
    /// Empty by default, so the response's launcher field is JSON null.
    /// </summary>
    public Dictionary<string, Release> Launchers { get; } = [];

    /// <summary>No answer at all, as when the server is down.</summary>
    public bool Down { get; set; }

    /// <summary>
    /// Counts fetches per file path, not per hash; the concurrent dictionary lets parallel
    /// downloads increment it.
    /// </summary>
    public ConcurrentDictionary<string, int> Downloads { get; } = new();

    public List<JsonNode> Telemetry { get; } = [];

    /// <summary>Awaited before a file is sent, so a test can hold a download part way.</summary>
    public Func<string, CancellationToken, Task> BeforeDownload { get; set; } = (_, _) => Task.CompletedTask;

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (Down)
        {
            throw new HttpRequestException("Connection refused");
        }

        string path = request.RequestUri!.AbsolutePath;
        // Matches on the path's end, so any prefix before /launcher/check_for_update is accepted.
        if (path.EndsWith("/launcher/check_for_update"))
        {
            JsonNode body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!;
            string environment = (string)body["environment"]!;
            if (!Games.TryGetValue(environment, out Release? game))
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new JsonObject
                {
                    ["game"] = game.Manifest((string?)body["platform"]),
                    ["launcher"] = Launchers.GetValueOrDefault(environment)?.Manifest(null),
                }),
            };
        }

        if (path.StartsWith("/files/"))
        {
            // The hash is compared as sent with lowercase hex, so an uppercase hash finds nothing
            // and gets 404.
            string sha256 = path["/files/".Length..];
            (string file, byte[] bytes) = Games.Values.Concat(Launchers.Values)
                .SelectMany(release => release.Files)
                .Select(pair => (pair.Key, pair.Value))
                .FirstOrDefault(pair => Sha256(pair.Value) == sha256);
            // When no file matches, FirstOrDefault yields the default tuple, whose bytes are null.
            if (bytes is null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // Counted before BeforeDownload runs, so a download the test holds open already shows
            // in Downloads.
            Downloads.AddOrUpdate(file, 1, (_, count) => count + 1);
            await BeforeDownload(file, cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        }

        if (path == "/v1/telemetry/launcher")
        {
            using GZipStream gzip = new(await request.Content!.ReadAsStreamAsync(cancellationToken), CompressionMode.Decompress);
            JsonNode batch = (await JsonNode.ParseAsync(gzip, cancellationToken: cancellationToken))!;
            lock (Telemetry)
            {
                // DeepClone gives each record a copy with no parent, independent of the parsed
                // batch.
                Telemetry.AddRange(batch["records"]!.AsArray().Select(record => record!.DeepClone()));
            }

            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"rejected":[]}""") };
        }

        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    internal sealed class Release(string version, int? buildNumber, Dictionary<string, byte[]> files)
    {
        /// <summary>
        /// Settable, so a test can move a release to a new version in place.
        /// </summary>
        public string Version { get; set; } = version;

        public int? BuildNumber { get; set; } = buildNumber;

        public Dictionary<string, byte[]> Files { get; } = files;

        /// <summary>A game release: the stand-in game and two data files.</summary>
        public static Release Game(string version, int buildNumber) => new(version, buildNumber, new()
        {
            ["TaskbarFantasy.exe"] = Encoding.UTF8.GetBytes("#!/bin/sh\necho played >> \"$(dirname \"$0\")/plays.txt\"\nsleep 2\n"),
            ["Data/levels.dat"] = Encoding.UTF8.GetBytes("levels of " + version),
            ["Data/readme.txt"] = Encoding.UTF8.GetBytes("readme"),
        });

        public JsonObject Manifest(string? platform)
        {
            JsonObject manifest = new()
            {
                ["schema_version"] = 1,
                ["version"] = Version,
                ["files"] = new JsonArray(Files.Select(pair => (JsonNode)new JsonObject
                {
                    ["path"] = pair.Key,
                    ["sha256"] = Sha256(pair.Value),
                    ["size"] = pair.Value.Length,
                }).ToArray()),
                ["download_base_url"] = BaseUrl + "/files",
                ["build_number"] = BuildNumber,
            };
            // A null platform leaves the key out; launcher manifests are always built this way.
            if (platform != null)
            {
                manifest["platform"] = platform;
            }

            return manifest;
        }
    }
}
