namespace RalmeRio.Services;

/// <summary>
///     What a launcher update check found, before anything is on disk.
///     <para>
///         This carries the remote version and download size out without downloading a byte.
///     </para>
/// </summary>
public record UpdateCheckDetails(
    UpdateCheckResult Result,
    string? RemoteVersion = null,
    long? DownloadBytes = null,
    int? RemoteBuildNumber = null);
