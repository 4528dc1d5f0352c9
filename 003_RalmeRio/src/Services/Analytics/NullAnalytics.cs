namespace RalmeRio.Services.Analytics;

/// <summary>
/// Discards everything. Used where analytics are off.
/// </summary>
public sealed class NullAnalytics : IAnalytics
{
    public static NullAnalytics Instance { get; } = new();

    public bool Enabled => false;

    public string? InstallId => null;

    public bool FirstLaunchPending
    {
        get => false;
        // The setter drops the value, so FirstLaunchPending reads false even after being set.
        set { }
    }

    public void InstallProgress(string step, string? failReason = null) { }

    public void UpdateEvent(
        string action,
        string? fromBuild,
        string? toBuild,
        double? sizeMb = null,
        int? durationSeconds = null,
        string? failReason = null) { }

    public void RequestFlush() { }
}
