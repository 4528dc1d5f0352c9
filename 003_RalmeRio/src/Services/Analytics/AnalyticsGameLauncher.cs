namespace RalmeRio.Services.Analytics;

/// <summary>
/// Wraps the real launcher to publish the crew's install id to the game before it starts.
/// </summary>
public sealed class AnalyticsGameLauncher(IGameLauncher inner, IAnalytics analytics) : IGameLauncher
{
    /// <summary>The environment variable the game reads the install id from.</summary>
    public const string InstallIdVariable = "MELSAVIA_INSTALL_ID";

    public bool IsInstalled => inner.IsInstalled;

    public bool IsRunning => inner.IsRunning;

    public bool TryLaunch(out string? errorMessage)
    {
        // With analytics off the variable is left untouched, so the game never sees an id.
        if (!analytics.Enabled)
        {
            return inner.TryLaunch(out errorMessage);
        }

        try
        {
            // It rides from our process down to the game this launcher starts.
            Environment.SetEnvironmentVariable(InstallIdVariable, analytics.InstallId);
        }
        catch (Exception exception) when (exception is ArgumentException or System.Security.SecurityException)
        {
            // Going dark loses less than a play that is refused.
        }

        // The variable is set before launching because the child inherits the environment only at
        // start.
        if (!inner.TryLaunch(out errorMessage))
        {
            return false;
        }

        // The flag is cleared before the event is queued, so a second launch in the same session
        // cannot report first_launch again.
        if (analytics.FirstLaunchPending)
        {
            analytics.FirstLaunchPending = false;
            analytics.InstallProgress(AnalyticsSteps.FirstLaunch);
            analytics.RequestFlush();
        }

        return true;
    }
}
