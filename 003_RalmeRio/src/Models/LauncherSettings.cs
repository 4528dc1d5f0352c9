/*
 * Holds the launcher's user settings as an immutable record read and written under snake_case JSON
 * keys.
 */
using System.Text.Json.Serialization;

namespace RalmeRio.Models;

public record LauncherSettings(
    [property: JsonPropertyName("start_with_windows")] bool StartWithWindows,
    [property: JsonPropertyName("update_channel")] string? UpdateChannel = null,
    [property: JsonPropertyName("game_data_directory")] string? GameDataDirectory = null,
    [property: JsonPropertyName("close_action")] string? CloseAction = null)
{
    /// <summary>
    /// One shared instance that turns off starting with Windows and leaves every other setting
    /// null.
    /// </summary>
    public static LauncherSettings Default { get; } = new(StartWithWindows: false);
}
