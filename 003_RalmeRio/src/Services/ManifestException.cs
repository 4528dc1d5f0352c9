namespace RalmeRio.Services;

/// <summary>
/// A manifest could not be fetched, read or trusted. The message is shown to the player.
/// </summary>
public class ManifestException : Exception
{
    public ManifestException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// The update server has nothing published on the asked channel: not an outage and not a fault.
/// </summary>
public class ChannelUnavailableException(string channelName) : ManifestException(MessageFor(channelName))
{
    public static string MessageFor(string channelName) =>
        $"Nothing is published on the {LauncherEnvironment.DisplayName(channelName)} channel yet.";
}

public static class UpdateServerErrors
{
    /// <summary>
    /// The exception for a non-success answer to a manifest request: a 404 means the channel has
    /// nothing published; anything else is a server fault named by its status.
    /// </summary>
    public static Exception FromStatus(HttpResponseMessage response, string channel) =>
        response.StatusCode == System.Net.HttpStatusCode.NotFound
            ? new ChannelUnavailableException(channel)
            : new ManifestException(
                $"The update server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
}

public static class ManifestPathValidator
{
    /// <summary>
    /// A manifest path must stay inside the folder it is written to: not empty, not rooted, no
    /// drive and no ".." segment.
    /// </summary>
    public static bool IsSafeRelativePath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && !Path.IsPathRooted(path)
        && !path.StartsWith('/') && !path.StartsWith('\\')
        && !path.Contains(':')
        && !path.Split('/', '\\').Contains("..");
}
