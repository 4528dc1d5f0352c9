using System.Text.Json;
using RalmeRio.Models;

namespace RalmeRio.Services;

/// <summary>
/// The launcher's own installed manifest. On Windows it is <c>installed-launcher-manifest.json</c>
/// in the launcher's folder, where the Installer and the Updater write it. On macOS the bundle ships
/// its manifest inside itself, and what a self-update records goes to a folder outside the bundle,
/// which is read first once it exists.
/// </summary>
public class LauncherVersionStore(string recordDirectory, string installedManifestPath) : ILauncherVersionStore
{
    public const string FileName = "installed-launcher-manifest.json";

    public LauncherVersionStore()
        : this(AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, FileName))
    {
    }

    private string RecordPath => Path.Combine(recordDirectory, FileName);

    public async Task<LauncherManifest?> ReadInstalledManifestAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is a launcher that was never installed, such as a development run.
        var path = File.Exists(RecordPath) ? RecordPath : installedManifestPath;
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<LauncherManifest>(stream, cancellationToken: cancellationToken);
    }

    public async Task WriteInstalledManifestAsync(LauncherManifest manifest, CancellationToken cancellationToken = default)
    {
        await JsonFiles.WriteAsync(RecordPath, manifest, cancellationToken);
    }
}

/// <summary>
/// The game's installed manifest, <c>installed-manifest.json</c> beside the channel's game folder.
/// </summary>
public class VersionStore(IInstallPaths installPaths) : IVersionStore
{
    public async Task<GameManifest?> ReadInstalledManifestAsync(CancellationToken cancellationToken = default)
    {
        // Nothing on disk means nothing installed on this channel.
        if (!File.Exists(installPaths.InstalledManifestPath))
        {
            return null;
        }

        await using var stream = File.OpenRead(installPaths.InstalledManifestPath);
        return await JsonSerializer.DeserializeAsync<GameManifest>(stream, cancellationToken: cancellationToken);
    }

    public async Task WriteInstalledManifestAsync(GameManifest manifest, CancellationToken cancellationToken = default)
    {
        await JsonFiles.WriteAsync(installPaths.InstalledManifestPath, manifest, cancellationToken);
    }
}

internal static class JsonFiles
{
    /// <summary>
    /// Written whole: to a temp file first, then moved over the real one, so an interrupted write
    /// never leaves a half-written file behind.
    /// </summary>
    public static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, value, cancellationToken: cancellationToken);
        }

        File.Move(temporaryPath, path, overwrite: true);
    }
}
