namespace RalmeRio.ViewModels;

/// <summary>
/// None means no error is shown; the source tells which step raised it.
/// </summary>
internal enum ErrorSource
{
    None = 0,
    Check = 1,
    Patch = 2,
    Other = 3
}

/// <summary>What the main button is actually doing, and what clicking it does.</summary>
public enum MainButtonKind
{
    Checking,
    Install,
    Update,
    Updating,
    Paused,
    Play,
    Playing,
    Retry
}

/// <summary>
/// Dots is the icon for states with no click action, such as checking.
/// </summary>
public enum MainButtonIcon
{
    Download,
    Pause,
    Play,
    Retry,
    Dots
}

public enum PlayButtonState
{
    Checking,
    NeedsDownload,
    /// <summary>Installed build behind the latest manifest.</summary>
    NeedsUpdate,
    /// <summary>Installed build is the latest manifest entry.</summary>
    Ready,
    /// <summary>
    /// Working covers a download or patch that is in progress.
    /// </summary>
    Working
}
