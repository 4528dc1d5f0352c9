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

/// <summary>
/// One progress step of a patch or launcher update. PercentComplete runs 0 to 100; the byte counts
/// are zero when the phase moves no bytes.
/// </summary>
public record PatchProgressReport(
    PatchPhase Phase,
    double PercentComplete,
    string StatusText,
    long BytesDone,
    long BytesTotal);
