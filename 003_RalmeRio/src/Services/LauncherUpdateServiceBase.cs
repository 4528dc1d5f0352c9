using RalmeRio.Models;

namespace RalmeRio.Services;

/// <summary>
/// The operating system a launcher update service serves; its wire name is
/// <see cref="LauncherPlatform.Segment"/>'s.
/// </summary>
public enum AppPlatform
{
    Windows,
    MacOS
}

/// <summary>
/// What every launcher update service shares: the manifest request, the installed version, and the
/// rule that a check never throws. Subclasses decide what counts as an update and how to apply it.
/// </summary>
public abstract class LauncherUpdateServiceBase : ILauncherUpdateService, IDisposable
{
    private readonly ILauncherVersionStore versionStore;
    private readonly Func<string> apiBaseUrl;
    private readonly string? launcherPlatformSegment;
    private readonly IDisposable? httpClientDisposable;

    /// <param name="launcherPlatformSegment">Null means <see cref="LauncherPlatform.LauncherManifestSegment"/>.</param>
    /// <param name="accessTokenProvider">Taken for a backend that signs update requests; this one does not.</param>
    /// <param name="httpClientDisposable">Disposed with this service, when the service owns it.</param>
    protected LauncherUpdateServiceBase(
        ILauncherManifestClient manifestClient,
        ILauncherVersionStore versionStore,
        AppPlatform platform,
        string? launcherPlatformSegment,
        Func<string> apiBaseUrl,
        Func<string?>? accessTokenProvider = null,
        IDisposable? httpClientDisposable = null)
    {
        ManifestClient = manifestClient;
        this.versionStore = versionStore;
        Platform = platform == AppPlatform.MacOS ? "macos" : "windows";
        this.launcherPlatformSegment = launcherPlatformSegment;
        this.apiBaseUrl = apiBaseUrl;
        this.httpClientDisposable = httpClientDisposable;
    }

    protected ILauncherManifestClient ManifestClient { get; }

    /// <summary>Read on each use, so a change of API origin during the session is picked up.</summary>
    protected string ApiBaseUrl => apiBaseUrl();

    protected string Platform { get; }

    protected string LauncherPlatformSegment => launcherPlatformSegment ?? LauncherPlatform.LauncherManifestSegment;

    protected abstract Task<bool> HasUpdateAsync(
        LauncherManifest remoteManifest,
        LauncherManifest installedManifest,
        CancellationToken cancellationToken);

    protected virtual async Task<LauncherUpdateCheckOutcome> DecideAsync(
        LauncherManifest remoteManifest,
        LauncherManifest installedManifest,
        CancellationToken cancellationToken)
    {
        return await HasUpdateAsync(remoteManifest, installedManifest, cancellationToken)
            ? new LauncherUpdateCheckOutcome(
                LauncherUpdateCheckResult.UpdateAvailable,
                remoteManifest.Version,
                remoteManifest.BuildNumber)
            : LauncherUpdateCheckOutcome.UpToDate;
    }

    public abstract Task BeginUpdateAsync(IProgress<PatchProgressReport> progress, CancellationToken cancellationToken = default);

    public async Task<(string Version, int? BuildNumber)?> GetInstalledVersionAsync(CancellationToken cancellationToken = default)
    {
        // No installed manifest is a development run: there is no version to show.
        return await versionStore.ReadInstalledManifestAsync(cancellationToken) is { } installed
            ? (installed.Version, installed.BuildNumber)
            : null;
    }

    public async Task<LauncherUpdateCheckOutcome> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var remoteManifest = await ManifestClient.FetchAsync(ApiBaseUrl, Platform, LauncherPlatformSegment, cancellationToken);
            var installedManifest = await versionStore.ReadInstalledManifestAsync(cancellationToken);

            // A launcher that was not installed (a development run) never updates itself.
            if (installedManifest is null)
            {
                return LauncherUpdateCheckOutcome.UpToDate;
            }

            return await DecideAsync(remoteManifest, installedManifest, cancellationToken);
        }
        catch (Exception exception)
        {
            return new LauncherUpdateCheckOutcome(LauncherUpdateCheckResult.CheckFailed, null, null, exception.Message);
        }
    }

    public void Dispose()
    {
        httpClientDisposable?.Dispose();
        GC.SuppressFinalize(this);
    }
}
