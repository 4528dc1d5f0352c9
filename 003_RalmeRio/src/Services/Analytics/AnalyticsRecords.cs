/*
 * Builds the JSON rows the launcher's analytics write. InstallProgress and UpdateEvent each start
 * from the shared envelope, which carries the event id, UTC timestamp, install id and the
 * context's tags, and then add their own fields. Fields without a value are stored as explicit
 * JSON nulls, so every row of one kind carries the same keys.
 */
using System.Text.Json.Nodes;

namespace RalmeRio.Services.Analytics;

/// <summary>
/// Serialises the records the launcher emits.
/// </summary>
internal static class AnalyticsRecords
{
    /// <summary>The version of the event envelope a record is written under.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Converts to UTC before formatting, with invariant culture and millisecond precision:
    /// 14:03:07.5 at +02:00 becomes 12:03:07.500Z on that date.
    /// </summary>
    public static string Timestamp(DateTimeOffset time) =>
        time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The build as the game and the catalogue name it: <c>0.5</c>, or <c>0.5+9</c> when the
    /// manifest carries the build number.
    /// </summary>
    public static string BuildLabel(string version, int? buildNumber) =>
        buildNumber is { } number ? $"{version}+{number}" : version;

    public static JsonObject InstallProgress(
        AnalyticsContext context,
        string installId,
        Guid eventId,
        DateTimeOffset now,
        string step,
        string? failReason)
    {
        var record = Envelope(context, installId, eventId, now, "install_progress");
        record["step"] = step;
        // Always null from this method, but the key is still written.
        record["invite_code"] = null;
        record["launcher_version"] = context.Build;
        record["os"] = context.Os;
        record["fail_reason"] = failReason;
        return record;
    }

    public static JsonObject UpdateEvent(
        AnalyticsContext context,
        string installId,
        Guid eventId,
        DateTimeOffset now,
        string action,
        string? fromBuild,
        string? toBuild,
        double? sizeMb,
        int? durationSeconds,
        string? failReason)
    {
        var record = Envelope(context, installId, eventId, now, "update_event");
        record["action"] = action;
        record["from_build"] = fromBuild;
        record["to_build"] = toBuild;
        record["launcher_version"] = context.Build;
        // Rounded to one decimal place, so 123.456 MB is recorded as 123.5.
        record["size_mb"] = sizeMb is { } size ? JsonValue.Create(Math.Round(size, 1)) : null;
        // Clamped at zero, so a negative duration such as -2 is recorded as 0.
        record["duration_s"] = durationSeconds is { } seconds ? JsonValue.Create(Math.Max(0, seconds)) : null;
        record["fail_reason"] = failReason;
        return record;
    }

    /// <summary>
    /// These are the fields shared by every record. config_v and data_v always hold the fixed
    /// AnalyticsContext defaults, while session_id and hero_id are always null.
    /// </summary>
    private static JsonObject Envelope(
        AnalyticsContext context,
        string installId,
        Guid eventId,
        DateTimeOffset now,
        string eventName) =>
        new()
        {
            ["event_id"] = eventId.ToString("D"),
            ["event"] = eventName,
            ["schema_v"] = SchemaVersion,
            ["src"] = "launcher",
            ["client_ts"] = Timestamp(now),
            ["session_id"] = null,
            ["install_id"] = installId,
            ["build"] = context.Build,
            ["channel"] = context.Channel,
            ["platform"] = context.Platform,
            ["config_v"] = AnalyticsContext.ConfigVersion,
            ["data_v"] = AnalyticsContext.DataVersion,
            ["hero_id"] = null,
        };
}
