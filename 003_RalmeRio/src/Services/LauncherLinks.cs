namespace RalmeRio.Services;

/// <summary>
///     The off-site links the launcher sends players to, kept together so there is exactly one
///     place to change each of them. Most of these point at installation-wide resources — the
///     website, the wiki — and stay fixed. The marketplace is the exception, because it is a
///     per-environment storefront: item ids and listings exist only in the website backend they
///     are backed by (see <see cref="EnvironmentHosts" />), and an id resolved against the
///     wrong backend fails outright rather than degrading. <see cref="ForEnvironment" /> is what
///     keeps the two in step.
/// </summary>
public static class LauncherLinks
{
    public const string Website = "https://www.play-world.example/";
    public const string Wiki = "https://www.play-world.example/wiki/";
    public const string Discord = "https://discord.gg/example";
    public const string Marketplace = "https://market.play-world.example/";

    /// <summary>
    ///     <paramref name="url" /> with the host its environment's launcher targets substituted
    ///     in. Only the marketplace is per-environment: the rest describe the installation, not a
    ///     backend, and pass through untouched.
    /// </summary>
    /// <remarks>
    ///     Reads the environment the caller says it is running, not <see cref="LauncherEnvironment" />.
    /// </remarks>
    public static string ForEnvironment(string url, string environment)
    {
        // Matched by exact string, so a marketplace URL with a path or a query appended passes
        // through untouched instead of being rewritten.
        return url == Marketplace ? EnvironmentHosts.MarketplaceFor(environment) : url;
    }

    public static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the OS default handler. Without it, Process.Start
            // would try to run the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                   or PlatformNotSupportedException)
        {
            // Opening a URL is a convenience; there is nothing to do about it failing here.
        }
    }
}
