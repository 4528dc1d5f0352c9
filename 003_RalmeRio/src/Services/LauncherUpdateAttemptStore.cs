/*
 * Persists a single launcher update attempt as a JSON file in the given directory and reads it
 * back. Read treats a missing, unreadable or malformed file, or an empty fingerprint, as no
 * record, Write replaces the whole file, and Delete swallows IO and access errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRio.Services;

/// <summary>
/// Durable record of the launcher-binary update the user last chose to install:
/// which release, the executable's reported fingerprint, and when. Absent or
/// malformed records read as "no record".
/// </summary>
internal sealed record LauncherUpdateAttempt(
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build_number")] int? BuildNumber,
    [property: JsonPropertyName("started_utc")] DateTime StartedUtc,
    [property: JsonPropertyName("result")] string? Result = null,
    [property: JsonPropertyName("error")] string? Error = null)
{
    public const string FileName = "launcher-update-attempt.json";
}

internal sealed class LauncherUpdateAttemptStore(string directory)
{
    private string FilePath => Path.Combine(directory, LauncherUpdateAttempt.FileName);

    public LauncherUpdateAttempt? Read()
    {
        try
        {
            using var stream = File.OpenRead(FilePath);
            var record = JsonSerializer.Deserialize<LauncherUpdateAttempt>(stream);
            // A JSON null, or a fingerprint that is absent or empty, fails this pattern and reads
            // as no record.
            return record is { Fingerprint.Length: > 0 } ? record : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike Read and Delete, failures here propagate to the caller.
    /// </summary>
    public void Write(LauncherUpdateAttempt attempt) =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(attempt));

    public void Delete()
    {
        try
        {
            // A missing file does not throw, so repeated deletes are harmless.
            File.Delete(FilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
