/*
 * Fetches the game manifest for a platform and client version.
 */
using RalmeRio.Models;

namespace RalmeRio.Services;

public interface IManifestClient
{
    Task<GameManifest> FetchAsync(string apiBaseUrl, string platform, string launcherPlatform, string clientVersion, CancellationToken cancellationToken);
}
