namespace RalmeRio.Services;

/// <summary>
///     Outcome of a launcher-update check, decided once so the launcher's own update check
///     and the Settings panel's manual "Check for Launcher Update" button show the SAME result.
///     <see cref="UpToDate" /> and <see cref="CheckFailed" /> carry no version; only
///     <see cref="LauncherUpdateCheckResult.UpdateAvailable" /> does.
/// </summary>
public record LauncherUpdateCheckOutcome(
    LauncherUpdateCheckResult Result,
    string? Version,
    int? BuildNumber,
    string? Detail = null)
{
    /// <summary>
    /// Shared singleton, so a caller can test for "no update" by reference as well as by Result; it
    /// carries no version because nothing newer was found.
    /// </summary>
    public static LauncherUpdateCheckOutcome UpToDate { get; } = new(LauncherUpdateCheckResult.UpToDate, null, null);

    /// <summary>
    /// Also a shared singleton with no version. Detail stays null here; a failure that needs to
    /// explain itself has to build its own outcome instead.
    /// </summary>
    public static LauncherUpdateCheckOutcome CheckFailed { get; } = new(LauncherUpdateCheckResult.CheckFailed, null, null);
}

/// <summary>
///     Owns the launcher's own updates: checking whether a newer build is available and driving
///     the download-and-relaunch. Both the launcher's automatic check
///     and the Settings panel's manual check go through this one service, so they can never
///     disagree about what a check means — only its implementation touches the network.
/// </summary>
public interface ILauncherUpdateService
{
    /// <summary>The version running right now, shown on the Settings Version tab. Null in dev.</summary>
    Task<(string Version, int? BuildNumber)?> GetInstalledVersionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Cheap — one small manifest request, no download. Compares the server's authoritative
    ///     version against the installed one. A failed check doesn't remember a failed download,
    ///     so a check stays free to retry.
    /// </summary>
    Task<LauncherUpdateCheckOutcome> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Download, verify and apply the update, then restart into it. Returning means the
    ///     caller should exit (or replace the running process). Throws on any failure.
    /// </summary>
    Task BeginUpdateAsync(IProgress<PatchProgressReport> progress, CancellationToken cancellationToken = default);

    /// <summary>
    ///     Drops any memory that a previous <see cref="BeginUpdateAsync" /> failed, so a retry
    ///     downloads again instead of assuming the same build will keep failing. No-op by
    ///     default — only an implementation that remembers failures needs to override it.
    /// </summary>
    void ForgetFailedAttempt()
    {
    }
}
