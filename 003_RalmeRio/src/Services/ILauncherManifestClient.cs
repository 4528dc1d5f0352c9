/*
 * Fetches the launcher's manifest from the given API base URL, with cancellation.
 */
using RalmeRio.Models;

namespace RalmeRio.Services;

public interface ILauncherManifestClient
{
    Task<LauncherManifest> FetchAsync(string apiBaseUrl, string platform, string launcherPlatform, CancellationToken cancellationToken);
}
