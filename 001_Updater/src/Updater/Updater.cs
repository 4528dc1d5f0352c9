using System.Text.Json;
using System.Text.Json.Nodes;

namespace Updater;

/// <summary>The manifest the launcher writes into the staging folder - the whitelist of files to swap.</summary>
/// <param name="Version">The release version.</param>
/// <param name="RelativePaths">Every file of the update, relative to the staging folder (and to the install root).</param>
/// <param name="BuildNumber">The build number of this launcher release.</param>
public record StagedFileList(
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] string Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("files")] IReadOnlyList<string> RelativePaths,
    [property: System.Text.Json.Serialization.JsonPropertyName("build_number")] int? BuildNumber = null);

/// <summary>Outcome of an apply attempt.</summary>
public readonly record struct SwapResult(bool Success, string? ErrorMessage)
{
    /// <summary>
    /// A successful result always has a null ErrorMessage, and a failed one carries the text passed
    /// in.
    /// </summary>
    public static SwapResult Ok() => new(true, null);
    public static SwapResult Fail(string errorMessage) => new(false, errorMessage);
}

/// <summary>
/// Result record for the launcher's next start. It is expected in the target directory before
/// the update is applied; the updater adds the outcome to it.
/// </summary>
public static class UpdateAttemptMarker
{
    public const string FileName = "launcher-update-attempt.json";

    /// <summary>Adds the outcome to the attempt record, keeping its other entries, if the record exists.</summary>
    public static void RecordResult(string targetDir, bool success, string? error)
    {
        try
        {
            var markerPath = Path.Combine(targetDir, FileName);
            // A missing or non-object record is left untouched. The outcome is only added to a
            // record the launcher already wrote.
            if (!File.Exists(markerPath)
                || JsonNode.Parse(File.ReadAllText(markerPath)) is not JsonObject marker)
            {
                return;
            }

            marker["result"] = success ? "ok" : "failed";
            // On success the error is null, which writes a JSON null and clears any earlier
            // message.
            marker["error"] = error;
            marker["finished_utc"] = DateTime.UtcNow.ToString("O");
            File.WriteAllText(markerPath, marker.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // The result marker is advisory; it must not prevent relaunching the launcher.
        }
    }
}

/// <summary>The updater's own log, in the target directory.</summary>
public sealed class UpdaterLog
{
    public const string FileName = "launcher-update.log";
    private const long MaxBytes = 256 * 1024;

    private readonly string _directory;

    public UpdaterLog(string directory)
    {
        _directory = directory;
        Path = System.IO.Path.Combine(_directory, FileName);
    }

    public string Path { get; }

    public void Write(string message)
    {
        try
        {
            // If the target directory does not exist, logging is skipped so that it never creates
            // the folder.
            if (!Directory.Exists(_directory))
            {
                return;
            }

            var info = new FileInfo(Path);
            // The log is deleted once it passes 256 KiB (262,144 bytes), so it never grows far
            // beyond that. The next line starts a fresh file.
            if (info.Exists && info.Length > MaxBytes)
            {
                File.Delete(Path);
            }

            // Timestamps are UTC with milliseconds, and the process id separates lines written by
            // overlapping runs.
            File.AppendAllText(Path, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} [updater {Environment.ProcessId}] {message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging must never break the update itself.
        }
    }
}
