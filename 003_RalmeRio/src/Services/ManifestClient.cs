/*
 * Posts a check_for_update request carrying the platform, launcher platform, channel and installed
 * client version, and returns the game manifest from the reply. A non-success status goes through
 * UpdateServerErrors, so a 404 becomes ChannelUnavailableException. Transport, timeout and JSON
 * failures become ManifestException unless the caller cancelled. A reply with no game manifest, or
 * one whose schema is not the supported one, is refused.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeRio.Models;

namespace RalmeRio.Services;

/// <summary>
/// Fetches the game manifest. The server answers <c>launcher/check_for_update</c> with both the
/// game's and the launcher's manifest; this reads the game's.
/// </summary>
public class ManifestClient(HttpClient httpClient, Func<string> channelName) : IManifestClient
{
    private const int SupportedSchemaVersion = 1;

    public async Task<GameManifest> FetchAsync(
        string apiBaseUrl, string platform, string launcherPlatform, string clientVersion,
        CancellationToken cancellationToken)
    {
        string url = apiBaseUrl.TrimEnd('/') + "/launcher/check_for_update";

        // Read per request, so a channel switch asks for the new channel's game.
        string channel = channelName();
        var request = new CheckForUpdateRequest(platform, launcherPlatform, channel, clientVersion);
        CheckForUpdateResponse? response;
        try
        {
            HttpResponseMessage httpResponse = await httpClient.PostAsJsonAsync(url, request, cancellationToken);

            if (!httpResponse.IsSuccessStatusCode)
            {
                // The exception thrown here is a ManifestException, which is not one of the
                // filtered types, so it passes the catch below unchanged.
                throw UpdateServerErrors.FromStatus(httpResponse, channel);
            }

            response = await httpResponse.Content.ReadFromJsonAsync<CheckForUpdateResponse>(cancellationToken);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException)
                                   && !cancellationToken.IsCancellationRequested)
        {
            // A caller's own cancellation skips this filter and propagates as cancellation, while
            // an HttpClient timeout with the token still live is reported here.
            throw new ManifestException("Could not reach the update server.", ex);
        }

        GameManifest? manifest = response?.Game;
        if (manifest is null)
        {
            throw new ManifestException("The update server returned an empty manifest.");
        }

        // Only an exact match passes: with SupportedSchemaVersion 1, schema 2 or any other value
        // stops the fetch.
        if (manifest.SchemaVersion != SupportedSchemaVersion)
        {
            throw new ManifestException(
                $"This launcher's update format is out of date (schema {manifest.SchemaVersion} is newer " +
                $"than the {SupportedSchemaVersion} this build understands). Update the launcher to continue.");
        }

        return manifest;
    }

    /// <summary>
    /// Sent with snake_case property names; the channel name goes out as "environment".
    /// </summary>
    private record CheckForUpdateRequest(
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("launcher_platform")] string LauncherPlatform,
        [property: JsonPropertyName("environment")] string Environment,
        [property: JsonPropertyName("client_version")] string ClientVersion);

    /// <summary>
    /// Only the game part of the reply is bound; the launcher manifest in the same reply is ignored
    /// here.
    /// </summary>
    private record CheckForUpdateResponse(
        [property: JsonPropertyName("game")] GameManifest? Game);
}
