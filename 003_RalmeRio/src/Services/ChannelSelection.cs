/*
 * Holds the update channel from three sources (a startup override, a saved choice and a baked-in
 * value) and resolves the current name through LauncherEnvironment on every read. LoadAsync reads
 * the saved channel from the settings store, may migrate a legacy install layout, then builds the
 * instance. Select changes the saved value in memory only and writes nothing back. The saved field
 * is volatile, so a Select on one thread is visible to Name reads on another.
 */
namespace RalmeRio.Services;

public sealed class ChannelSelection
{
    private readonly string? overrideValue;
    private readonly string? baked;
    private volatile string? saved;

    public ChannelSelection(string? overrideValue, string? initialSaved, string? baked)
    {
        this.overrideValue = overrideValue;
        this.baked = baked;
        saved = initialSaved;
    }

    public string Name => LauncherEnvironment.Resolve(overrideValue, saved, baked);

    // True when the override names a known environment, so the Settings switcher is locked.
    public bool IsPinned => LauncherEnvironment.IsKnown(overrideValue);

    public bool IsDeveloperBuild => LauncherEnvironment.IsDeveloperBuild(overrideValue, baked);

    public void Select(string name)
    {
        if (!LauncherEnvironment.IsKnown(name))
        {
            throw new ArgumentException($"Unknown update channel '{name}'.", nameof(name));
        }

        saved = name;
    }

    public static async Task<ChannelSelection> LoadAsync(
        string gameDataRoot,
        ILauncherSettingsStore settingsStore,
        string? overrideValue,
        string? baked,
        Func<bool> isGameRunning,
        CancellationToken cancellationToken)
    {
        var settings = await settingsStore.ReadAsync(cancellationToken);
        var saved = settings.UpdateChannel;

        // Short-circuit order matters: the game-running check comes before the migration, so no
        // migration runs while the game is running. The channel is written only when the migration
        // returns true and the saved value is not a known environment.
        if (InstallPaths.HasLegacyLayout(gameDataRoot) &&
            !isGameRunning() &&
            InstallPaths.MigrateLegacyLayout(gameDataRoot, LauncherEnvironment.Default(saved, baked)) &&
            !LauncherEnvironment.IsKnown(saved))
        {
            saved = LauncherEnvironment.Default(saved, baked);
            // The record copy changes only UpdateChannel and keeps every other stored setting.
            await settingsStore.WriteAsync(settings with { UpdateChannel = saved }, cancellationToken);
        }

        return new ChannelSelection(overrideValue, saved, baked);
    }
}
