using System.Diagnostics;
using RalmeRio.Models;

namespace RalmeRio.Services.Analytics;

/// <summary>
/// Observes the patcher without changing its behaviour: every check becomes an event, and a patch
/// run becomes one <c>update_event</c>.
/// </summary>
public sealed class AnalyticsPatcherService(
    IPatcherService inner,
    IVersionStore versionStore,
    IAnalytics analytics)
    : IPatcherService
{
    /// <summary>The installed tuple is unreadable both before the first install and after a failed
    /// one; the event says so rather than emitting a tuple-less row.</summary>
    private const string UnknownBuild = "unknown";

    private string? lastCheck;
    private IAnalytics Analytics => analytics;
    private string? OfferedBuild { get; set; }

    public Task<UpdateCheckResult> CheckForUpdateAsync(
        string apiBaseUrl,
        string platform,
        string launcherPlatform,
        CancellationToken cancellationToken) =>
        inner.CheckForUpdateAsync(apiBaseUrl, platform, launcherPlatform, cancellationToken);

    public async Task<UpdateCheckDetails> CheckForUpdateWithDetailsAsync(
        string apiBaseUrl,
        string platform,
        string launcherPlatform,
        CancellationToken cancellationToken)
    {
        var details = await inner.CheckForUpdateWithDetailsAsync(
            apiBaseUrl, platform, launcherPlatform, cancellationToken);

        if (analytics.Enabled)
        {
            await ObserveCheckAsync(details);
        }

        return details;
    }

    public async Task EnsureUpToDateAsync(
        string apiBaseUrl,
        string platform,
        string launcherPlatform,
        IProgress<PatchProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        if (!analytics.Enabled)
        {
            await inner.EnsureUpToDateAsync(apiBaseUrl, platform, launcherPlatform, progress, cancellationToken);
            return;
        }

        var run = await Run.StartAsync(this);
        try
        {
            await inner.EnsureUpToDateAsync(
                apiBaseUrl, platform, launcherPlatform,
                new Tap(progress, run.Observe),
                cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled run records nothing.
            throw;
        }
        catch (Exception exception)
        {
            run.Failed(exception);
            throw;
        }

        await run.SucceededAsync();
    }

    private async Task ObserveCheckAsync(UpdateCheckDetails details)
    {
        try
        {
            // Failed or unknown check results carry no build answer worth counting.
            if (details.Result is not (UpdateCheckResult.UpToDate or UpdateCheckResult.UpdateAvailable))
            {
                return;
            }

            // A remote that sent no version is still worth one row rather than silence.
            var offered = details.RemoteVersion is { } version
                ? AnalyticsRecords.BuildLabel(version, details.RemoteBuildNumber)
                : null;
            if (details.Result == UpdateCheckResult.UpdateAvailable)
            {
                // Only an offer is remembered; an up-to-date answer leaves the previous offer in
                // place for later update rows.
                OfferedBuild = offered;
            }

            var installed = await InstalledBuildAsync();
            var offeredLabel = details.Result == UpdateCheckResult.UpdateAvailable ? offered : null;

            // A check recurs while the launcher sits open, almost always with the same answer;
            // only a changed answer is recorded.
            var key = installed + '>' + offeredLabel;
            // The first check always records, since lastCheck starts null and the key is never
            // null.
            if (key == lastCheck)
            {
                return;
            }

            lastCheck = key;
            analytics.UpdateEvent(UpdateActions.Check, installed, offeredLabel);
        }
        catch (Exception)
        {
            // Telemetry never disturbs the check it observes.
        }
    }

    private async Task<(bool Readable, GameManifest? Manifest)> ReadInstalledAsync()
    {
        try
        {
            // A null manifest here means nothing is installed yet; only a thrown read counts as
            // unreadable.
            return (true, await versionStore.ReadInstalledManifestAsync(CancellationToken.None));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            return (false, null);
        }
    }

    /// <summary>Failing to read the manifest must not abort the event it rides on.</summary>
    private async Task<string> InstalledBuildAsync()
    {
        var (_, manifest) = await ReadInstalledAsync();
        return manifest is not null
            ? AnalyticsRecords.BuildLabel(manifest.Version, manifest.BuildNumber)
            : UnknownBuild;
    }

    /// <summary>
    /// Carries one patch run from its first progress report to its outcome. The phases that matter
    /// arrive inside one service call, so the clocks live on this rather than per report.
    /// </summary>
    private sealed class Run
    {
        private readonly AnalyticsPatcherService owner;
        private readonly bool firstInstall;
        private readonly string? from;
        private PatchPhase? lastPhase;
        private long totalBytes;
        private long? downloadStarted;
        private long? applyStarted;

        private Run(AnalyticsPatcherService owner, bool firstInstall, string? from)
        {
            this.owner = owner;
            this.firstInstall = firstInstall;
            this.from = from;
        }

        public static async Task<Run> StartAsync(AnalyticsPatcherService owner)
        {
            var (readable, manifest) = await owner.ReadInstalledAsync();
            // Treating an unreadable manifest as a first install would emit install_done and a
            // second first_launch for a crew already counted.
            return new Run(
                owner,
                // A never-installed crew reads no manifest at all; an unreadable one is treated
                // as an update rather than a second install.
                firstInstall: readable && manifest is null,
                from: manifest is not null
                    ? AnalyticsRecords.BuildLabel(manifest.Version, manifest.BuildNumber)
                    : UnknownBuild);
        }

        public void Observe(PatchProgressReport report)
        {
            try
            {
                lastPhase = report.Phase;
                // Reports with no total keep the last known size rather than zeroing it.
                if (report.BytesTotal > 0)
                {
                    totalBytes = report.BytesTotal;
                }

                // Only the first report of each phase starts a clock and emits, so repeated
                // progress reports do not multiply rows.
                if (report.Phase == PatchPhase.Downloading && downloadStarted is null)
                {
                    downloadStarted = Stopwatch.GetTimestamp();
                    Emit(AnalyticsSteps.DownloadStart, UpdateActions.DownloadStart, withSize: true);
                }
                else if (report.Phase == PatchPhase.Applying && applyStarted is null)
                {
                    applyStarted = Stopwatch.GetTimestamp();
                    // An apply with no download phase emits no download_done, since there is no
                    // start to measure from.
                    if (downloadStarted is { } started)
                    {
                        Emit(
                            AnalyticsSteps.DownloadDone,
                            UpdateActions.DownloadDone,
                            withSize: true,
                            durationSeconds: Seconds(started, applyStarted.Value));
                    }
                }
            }
            catch (Exception)
            {
                // The patcher's own progress callback belongs to the UI; a telemetry fault must
                // not poison it.
            }
        }

        public async Task SucceededAsync()
        {
            try
            {
                // Only a run that moved bytes is evidence.
                if (downloadStarted is null && applyStarted is null)
                {
                    return;
                }

                // A first install reports steps only; the update_event row is reserved for crews
                // that already had a build.
                if (firstInstall)
                {
                    owner.Analytics.InstallProgress(AnalyticsSteps.InstallDone);
                    // The launch wrapper consumes this flag and sends first_launch after the game
                    // actually starts.
                    owner.Analytics.FirstLaunchPending = true;
                }
                else
                {
                    var installed = await owner.InstalledBuildAsync();
                    // Duration covers the apply phase only, from its first report to completion; a
                    // run that never applied reports none.
                    var duration = applyStarted is { } started ? Seconds(started, Stopwatch.GetTimestamp()) : (int?)null;
                    owner.Analytics.UpdateEvent(
                        UpdateActions.ApplyOk,
                        from,
                        installed != UnknownBuild ? installed : owner.OfferedBuild,
                        durationSeconds: duration);
                }

                owner.Analytics.RequestFlush();
            }
            catch (Exception)
            {
                // A failed write loses its rows; it never aborts a completed install.
            }
        }

        public void Failed(Exception exception)
        {
            try
            {
                var reason = AnalyticsFailure.Classify(exception);
                if (firstInstall)
                {
                    owner.Analytics.InstallProgress(AnalyticsSteps.Fail, reason);
                }
                else
                {
                    // A failure after applying began is counted as a rollback; any earlier failure
                    // is an apply_fail.
                    var action = lastPhase == PatchPhase.Applying
                        ? UpdateActions.Rollback
                        : UpdateActions.ApplyFail;
                    owner.Analytics.UpdateEvent(action, from, owner.OfferedBuild, failReason: reason);
                }

                owner.Analytics.RequestFlush();
            }
            catch (Exception)
            {
                // The patcher's failure propagates whatever telemetry does here.
            }
        }

        private void Emit(string installStep, string updateAction, bool withSize, int? durationSeconds = null)
        {
            if (firstInstall)
            {
                owner.Analytics.InstallProgress(installStep);
                return;
            }

            owner.Analytics.UpdateEvent(
                updateAction,
                from,
                owner.OfferedBuild,
                withSize && totalBytes > 0 ? totalBytes / 1048576.0 : null,
                durationSeconds);
        }

        /// <summary>Whole seconds elapsed between two timestamps of the same tick source.</summary>
        private static int Seconds(long start, long end) =>
            (int)Stopwatch.GetElapsedTime(start, end).TotalSeconds;
    }

    /// <summary>
    /// Passes every report through unchanged while watching it, so the caller's own progress
    /// behaviour—including any <see cref="Progress{T}"/> hop—is preserved exactly.
    /// </summary>
    private sealed class Tap(IProgress<PatchProgressReport>? target, Action<PatchProgressReport> observe)
        : IProgress<PatchProgressReport>
    {
        public void Report(PatchProgressReport value)
        {
            // The observer runs first and synchronously; the caller's target keeps whatever
            // threading it had.
            observe(value);
            target?.Report(value);
        }
    }
}

/// <summary>
/// Buckets a failure into the fixed <c>fail_reason</c> vocabulary. Typed exceptions only—the
/// message text differs per locale and varies between runs, so it may never be matched.
/// </summary>
internal static class AnalyticsFailure
{
    public static string Classify(Exception exception)
    {
        // The outermost match wins, walking inward, so a wrapped socket error still classifies as
        // network.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case UnauthorizedAccessException:
                    return FailReasons.Permission;
                case IOException io when IsDiskFull(io):
                    return FailReasons.DiskFull;
                // A cancellation that was not requested by the caller, such as an HTTP timeout,
                // lands here as network.
                case HttpRequestException or System.Net.Sockets.SocketException
                    or TimeoutException or TaskCanceledException:
                    return FailReasons.Network;
            }
        }

        return FailReasons.Other;
    }

    private static bool IsDiskFull(IOException exception)
    {
        const int errorHandleDiskFull = 39; // 0x27
        const int errorDiskFull = 112; // 0x70
        // The low 16 bits of the HResult hold the Win32 error code.
        var code = exception.HResult & 0xFFFF;
        return code is errorHandleDiskFull or errorDiskFull;
    }
}
