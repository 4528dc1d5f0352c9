namespace RalmeRio.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Mirrors the backend <c>GameManifest</c> shape: the canonical list of game files, their expected
/// SHA-256 hashes, and the base URL the per-file download paths append to.
/// </summary>
public record GameManifest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("files")] IReadOnlyList<ManifestFile> Files,
    [property: JsonPropertyName("download_base_url")] string DownloadBaseUrl,
    [property: JsonPropertyName("build_number")] int? BuildNumber = null);
