using System.Reflection;

namespace RalmeRio.Services;

/// <summary>
///     The website backend this build talks to.
///     <para>
///         <see cref="BakedValue" /> is the value the build was published with. An override from
///         the environment variable wins when it names a known backend. <see cref="Resolve" /> is
///         what the install's own remembered choice goes through.
///     </para>
/// </summary>
/// <remarks>
///     An unknown override is treated as none at all — a typo must not quietly point a
///     client at a backend that was never served.
/// </remarks>
public static class LauncherEnvironment
{
    public const string Develop = "develop";

    public const string Production = "production";

    private const string OverrideVariable = "MELSAVIA_ENVIRONMENT";
    private const string MetadataKey = "LauncherEnvironment";

    public static IReadOnlyList<string> All { get; } = [Production, Develop];

    /// <summary>
    ///     The raw switch, exactly as the environment sets it. Null when it is unset; callers
    ///     check it with <see cref="IsKnown" />.
    /// </summary>
    public static string? OverrideValue()
    {
        return Environment.GetEnvironmentVariable(OverrideVariable);
    }

    /// <summary>
    ///     What the build itself was published as, unchecked. Null when the build carries no value.
    /// </summary>
    public static string? BakedValue()
    {
        AssemblyMetadataAttribute? attribute = typeof(LauncherEnvironment).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(candidate => candidate.Key == MetadataKey);
        return attribute?.Value;
    }

    /// <summary>
    ///     The environment this install is actually on. A known override wins; anything else
    ///     falls through to <see cref="Default" /> — see there for what that does per build.
    /// </summary>
    internal static string Resolve(string? overrideValue, string? saved, string? baked)
    {
        // The override is used only when it is exactly "develop" or "production". The comparison
        // is case-sensitive, so "Production" falls through to Default.
        return IsKnown(overrideValue) ? overrideValue! : Default(saved, baked);
    }

    /// <summary>
    ///     Where this install points unless told otherwise. A production build is always
    ///     production; a develop build keeps its remembered choice while it names a known one.
    /// </summary>
    internal static string Default(string? saved, string? baked)
    {
        // Any baked value other than develop, including null or a typo, forces production and
        // ignores the saved choice, so a shipped build cannot be steered elsewhere through
        // settings.
        if (baked != Develop)
        {
            return Production;
        }

        // On a develop build a saved "production" is kept, while a saved unknown value such as
        // "staging" gives develop.
        return IsKnown(saved) ? saved! : Develop;
    }

    /// <summary>
    ///     The environment a fresh install takes: a known override, otherwise what builds of
    ///     this kind default to.
    /// </summary>
    public static string Own(string? overrideValue, string? baked)
    {
        if (IsKnown(overrideValue))
        {
            return overrideValue!;
        }

        // Unlike Resolve, this ignores any saved choice because a fresh install has none.
        return baked == Develop ? Develop : Production;
    }

    /// <summary>
    ///     Whether this build was published as develop or runs with a known override set.
    /// </summary>
    internal static bool IsDeveloperBuild(string? overrideValue, string? baked)
    {
        // Any known override counts, including "production", so a production build run with the
        // variable set to production still reports true.
        return IsKnown(overrideValue) || baked == Develop;
    }

    public static bool IsKnown(string? value)
    {
        return value == Develop || value == Production;
    }

    public static string DisplayName(string name)
    {
        // Every name other than develop is shown as "Production", including an unknown one.
        return name == Develop ? "Develop" : "Production";
    }

    /// <summary>
    ///     The badge that says which backend this build is talking to. Only develop shows one,
    ///     so a build pointed at it must never look like a shipped one. Production is what
    ///     players run, and says nothing.
    /// </summary>
    public static string? BadgeFor(string name)
    {
        return name == Develop ? "DEVELOP" : null;
    }
}
