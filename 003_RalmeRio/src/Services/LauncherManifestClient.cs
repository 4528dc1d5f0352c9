/*
 * Posts the platform, the launcher platform and the current environment name to the update
 * server's check_for_update endpoint and returns the launcher section of the JSON reply. A
 * non-success status, transport failure, timeout or unreadable body ends the call with an
 * exception unless the caller cancelled. A manifest is returned only when one is present and its
 * schema matches this build's.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeRio.Models;

namespace RalmeRio.Services;

public class LauncherManifestClient(HttpClient httpClient, Func<string> environment) : ILauncherManifestClient
{
    public LauncherManifestClient(HttpClient httpClient, string environment) : this(httpClient, () => environment)
    {
    }

    /// <summary>
    /// Compared for equality, so schema 0 and schema 2 are both rejected.
    /// </summary>
    private const int SupportedSchemaVersion = 1;

    public async Task<LauncherManifest> FetchAsync(
        string apiBaseUrl, string platform, string launcherPlatform,
        CancellationToken cancellationToken)
    {
        string url = apiBaseUrl.TrimEnd('/') + "/launcher/check_for_update";

        // Read once per call, so the request body and any status error name the same channel even
        // if the selection changes meanwhile.
        string channel = environment();
        var request = new CheckForUpdateRequest(platform, launcherPlatform, channel);
        CheckForUpdateResponse? response;
        try
        {
            HttpResponseMessage httpResponse = await httpClient.PostAsJsonAsync(url, request, cancellationToken);

            if (!httpResponse.IsSuccessStatusCode)
            {
                // The error carries the channel that was asked for.
                throw UpdateServerErrors.FromStatus(httpResponse, channel);
            }

            response = await httpResponse.Content.ReadFromJsonAsync<CheckForUpdateResponse>(cancellationToken);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException)
                                   && !cancellationToken.IsCancellationRequested)
        {
            // A timeout reaches here as TaskCanceledException; a cancellation requested by the
            // caller passes on as it is.
            throw new ManifestException("Could not reach the update server.", ex);
        }

        // A null JSON body and a reply without a launcher section both end up null here.
        LauncherManifest? manifest = response?.Launcher;
        if (manifest is null)
        {
            throw new ManifestException("The update server returned an empty manifest.");
        }

        if (manifest.SchemaVersion != SupportedSchemaVersion)
        {
            throw new ManifestException(
                $"This launcher's update format is out of date (schema {manifest.SchemaVersion} is newer " +
                $"than the {SupportedSchemaVersion} this build understands). This will resolve automatically " +
                "on a future check.");
        }

        return manifest;
    }

    /// <summary>
    /// Serialized with snake_case keys, e.g. LauncherPlatform is sent as launcher_platform.
    /// </summary>
    private record CheckForUpdateRequest(
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("launcher_platform")] string LauncherPlatform,
        [property: JsonPropertyName("environment")] string Environment);

    private record CheckForUpdateResponse(
        [property: JsonPropertyName("game")] GameManifest? Game,
        [property: JsonPropertyName("launcher")]
        LauncherManifest? Launcher);
}
