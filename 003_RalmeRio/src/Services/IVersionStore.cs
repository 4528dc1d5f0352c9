/*
 * Stores the installed game manifest; reads may yield null, and writes need a cancellation token.
 */
using RalmeRio.Models;

namespace RalmeRio.Services;

public interface IVersionStore
{
    Task<GameManifest?> ReadInstalledManifestAsync(CancellationToken cancellationToken = default);
    Task WriteInstalledManifestAsync(GameManifest manifest, CancellationToken cancellationToken);
}
