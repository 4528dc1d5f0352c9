/*
 * Describes one file listed in a manifest by its path, SHA-256 hash and size.
 */
using System.Text.Json.Serialization;

namespace RalmeRio.Models;

public record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);
