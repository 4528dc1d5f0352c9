/*
 * Defines the string codes and the interface used to report install and update analytics.
 * InstallProgress takes an AnalyticsSteps value with an optional FailReasons value, while
 * UpdateEvent takes an UpdateActions value, the from and to builds, and an optional size in
 * megabytes, duration in seconds and fail reason. Enabled, InstallId and FirstLaunchPending expose
 * state an implementation keeps between calls.
 */
namespace RalmeRio.Services.Analytics;


public static class AnalyticsSteps
{
    public const string DownloadStart = "download_start";
    public const string DownloadDone = "download_done";
    public const string InstallDone = "install_done";
    public const string FirstLaunch = "first_launch";
    public const string Fail = "fail";
}

public static class FailReasons
{
    public const string DiskFull = "disk_full";
    public const string SignatureBlocked = "signature_blocked";
    public const string Network = "network";
    public const string Permission = "permission";
    public const string Other = "other";
}

public static class UpdateActions
{
    public const string Check = "check";
    public const string DownloadStart = "download_start";
    public const string DownloadDone = "download_done";
    public const string ApplyOk = "apply_ok";
    public const string ApplyFail = "apply_fail";
    public const string Rollback = "rollback";
}

/// <summary>
/// The possible results of a send attempt, from not due to retry later.
/// </summary>
public enum SendOutcome
{
    NotDue,
    Empty,
    Accepted,
    Dropped,
    RetryLater
}

public interface IAnalytics
{
    bool Enabled { get; }
    string InstallId { get; }
    bool FirstLaunchPending { get; set; }
    void InstallProgress(string step, string? failReason = null);
    void UpdateEvent(string action, string fromBuild, string toBuild, double? sizeMb = null, int? durationSeconds = null, string? failReason = null);
    void RequestFlush();
}
