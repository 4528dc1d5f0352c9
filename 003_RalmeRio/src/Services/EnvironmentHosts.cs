/*
 * Maps a channel name to its API and marketplace URLs by an exact, case-sensitive match against
 * LauncherEnvironment.Develop. The marketplace constants end with a slash and the API constants do
 * not.
 */
namespace RalmeRio.Services;

// Per-environment hosts; anything other than develop uses production.
public static class EnvironmentHosts
{
    public const string ApiProduction = "https://api.launcher.example";
    public const string ApiDevelop = "https://api-dev.launcher.example";
    public const string MarketplaceProduction = "https://market.launcher.example/";
    public const string MarketplaceDevelop = "https://market-dev.launcher.example/";

    public static string ApiFor(string environment) =>
        environment == LauncherEnvironment.Develop ? ApiDevelop : ApiProduction;

    public static string MarketplaceFor(string environment) =>
        environment == LauncherEnvironment.Develop ? MarketplaceDevelop : MarketplaceProduction;
}
