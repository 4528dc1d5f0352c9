namespace RalmeRio.Services.Analytics;

/// <summary>
/// The static tags stamped on every analytics event: the release channel, the platform, and the OS.
/// </summary>
public sealed record AnalyticsContext(string Channel, string Platform, string Build, string Os)
{
    /// <summary>
    /// The game's config and data versions. The launcher carries no game config of its own, so it
    /// reports fixed defaults.
    /// </summary>
    public const string ConfigVersion = "none";
    public const string DataVersion = "0000000";

    /// <summary>The environment variable an operator may override the channel with.</summary>
    public const string ChannelVariable = "MELSAVIA_ANALYTICS_CHANNEL";
    private const string BetaChannel = "beta";
    private const string DevChannel = "dev";
    private const string InternalTestChannel = "internal_test";

    /// <summary>The release channel. A recognised override wins; otherwise a developer build reports
    /// <c>dev</c> and every other build reports <c>beta</c>.</summary>
    public static string ChannelFor(bool isDeveloperBuild, string? channelOverride)
    {
        // Any other override value, including an empty or mistyped one, is ignored and the build
        // flag decides.
        if (channelOverride is BetaChannel or DevChannel or InternalTestChannel)
        {
            return channelOverride;
        }

        return isDeveloperBuild ? DevChannel : BetaChannel;
    }

    /// <summary>
    /// The platform this launcher is running on, in the game's own vocabulary: <c>win</c>, <c>mac</c>.
    /// Null on Linux and other targets the game does not ship for.
    /// </summary>
    public static string? CurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return "win";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "mac";
        }

        return null;
    }

    /// <summary>The operating system as <c>platform-major.minor.build</c>.</summary>
    public static string DescribeOs()
    {
        var version = Environment.OSVersion.Version;
        // Unlike CurrentPlatform this never returns null, so a Linux row still carries an OS
        // string.
        var platform = OperatingSystem.IsWindows() ? "win"
            : OperatingSystem.IsMacOS() ? "mac"
            : "other";
        // Build can be -1 when the version has no build part; clamping keeps the label as e.g.
        // "win-10.0.0" rather than "win-10.0.-1".
        return $"{platform}-{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }
}

/// <summary>
/// Where the records go, where the queue and the install id are kept, and the tags stamped on every
/// record.
/// </summary>
public sealed record AnalyticsOptions(string Endpoint, string Directory, AnalyticsContext Context);
