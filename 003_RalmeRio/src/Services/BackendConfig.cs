/*
 * Picks the API base URL for a channel: a non-blank override from the process environment wins,
 * otherwise the channel's host from EnvironmentHosts is used.
 */
namespace RalmeRio.Services;

public static class BackendConfig
{
    private const string OverrideVariable = "MELSAVIA_API_BASE_URL";

    public static string ApiBaseUrlFor(string environment) =>
        ApiBaseUrlFor(environment, Environment.GetEnvironmentVariable(OverrideVariable));

    internal static string ApiBaseUrlFor(string environment, string? overrideUrl)
    {
        // A non-blank MELSAVIA_API_BASE_URL replaces the per-channel host for every channel.
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            // The override is returned exactly as given, with no trimming or validation.
            return overrideUrl;
        }

        return EnvironmentHosts.ApiFor(environment);
    }
}
