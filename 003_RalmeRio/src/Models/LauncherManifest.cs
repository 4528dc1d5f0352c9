/*
 * Maps a release manifest from snake_case JSON keys: its schema version, version string, listed
 * files and download base URL.
 */
using System.Text.Json.Serialization;

namespace RalmeRio.Models;

/// <summary>
/// BuildNumber is optional and stays null when not supplied.
/// </summary>
public record LauncherManifest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("files")] IReadOnlyList<ManifestFile> Files,
    [property: JsonPropertyName("download_base_url")] string DownloadBaseUrl,
    [property: JsonPropertyName("build_number")] int? BuildNumber = null);
