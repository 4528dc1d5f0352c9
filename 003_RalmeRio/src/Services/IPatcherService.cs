namespace RalmeRio.Services;

public interface IPatcherService
{
    /// <summary>
    ///     Asks the update server whether the installed game files match the published
    ///     manifest for this platform. Downloads nothing.
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdateAsync(string apiBaseUrl, string platform, string launcherPlatform,
        CancellationToken cancellationToken);

    Task EnsureUpToDateAsync(
        string apiBaseUrl,
        string platform,
        string launcherPlatform,
        IProgress<PatchProgressReport> progress,
        CancellationToken cancellationToken);

    /// <summary>
    ///     The check the launcher's own gate uses: decides, downloads nothing. The default
    ///     wraps plain <see cref="CheckForUpdateAsync" /> without any further details.
    /// </summary>
    async Task<UpdateCheckDetails> CheckForUpdateWithDetailsAsync(
        string apiBaseUrl,
        string platform,
        string launcherPlatform,
        CancellationToken cancellationToken = default)
    {
        // Only Result is filled in. RemoteVersion, DownloadBytes and RemoteBuildNumber stay null
        // unless an implementation overrides this.
        return new UpdateCheckDetails(
            await CheckForUpdateAsync(apiBaseUrl, platform, launcherPlatform, cancellationToken));
    }
}
