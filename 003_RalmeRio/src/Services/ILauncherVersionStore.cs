/*
 * Stores the installed launcher manifest; reads may yield null, and writes require a cancellation
 * token.
 */
using RalmeRio.Models;

namespace RalmeRio.Services;

public interface ILauncherVersionStore
{
    Task<LauncherManifest?> ReadInstalledManifestAsync(CancellationToken cancellationToken = default);
    Task WriteInstalledManifestAsync(LauncherManifest manifest, CancellationToken cancellationToken);
}
