using RalmeRio.Models;

namespace RalmeRio.Services;

public enum UpdateCheckResult
{
    NotInstalled,
    UpdateAvailable,
    UpToDate,
    CheckFailed,
    /// <summary>
    /// Distinct from CheckFailed: the channel itself could not be used.
    /// </summary>
    ChannelUnavailable
}

public enum PatchPhase
{
    CheckingForUpdates,
    Downloading,
    Verifying,
    Applying,
    UpToDate
}
