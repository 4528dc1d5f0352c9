using System.Text.Json;
using RalmeRio.Models;

namespace RalmeRio.Services;

/// <summary>
///     Persists menu preferences as a small JSON file sitting alongside the launcher
///     executable itself (not under <c>GameData</c>): these belong to the launcher
///     instance, not to whichever install it currently happens to be pointed at.
/// </summary>
public class LauncherSettingsStore(string launcherDirectory) : ILauncherSettingsStore
{
    public LauncherSettingsStore() : this(AppContext.BaseDirectory)
    {
    }

    public const string LauncherSettingsFileName = "launcher-settings.json";

    private string SettingsPath => Path.Combine(launcherDirectory, LauncherSettingsFileName);

    public async Task<LauncherSettings> ReadAsync(CancellationToken cancellationToken)
    {
        // A missing file is the normal first-run case and gives defaults without touching the
        // disk.
        if (!File.Exists(SettingsPath))
        {
            return LauncherSettings.Default;
        }

        try
        {
            await using FileStream stream = File.OpenRead(SettingsPath);
            LauncherSettings? settings =
                await JsonSerializer.DeserializeAsync<LauncherSettings>(stream,
                    cancellationToken: cancellationToken);
            return settings ?? LauncherSettings.Default;
        }
        catch (JsonException)
        {
            // A damaged settings file must never block the launcher: fall back to
            // defaults and let the next successful save rewrite it cleanly.
            return LauncherSettings.Default;
        }
    }

    public async Task WriteAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(launcherDirectory);

        // Written to a temp file first and then renamed over the real one, so an interrupted
        // write (crash or power loss mid-save) can never leave behind a half-written file.
        string tempPath = SettingsPath + ".tmp";
        await using (FileStream stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings, cancellationToken: cancellationToken);
        }

        // Passing true as the overwrite argument is what lets the rename replace the existing
        // settings file; without it the second and later saves would throw.
        File.Move(tempPath, SettingsPath, true);
    }
}
