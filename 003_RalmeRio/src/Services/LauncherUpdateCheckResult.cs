/*
 * The four possible outcomes of checking for a launcher update.
 */
namespace RalmeRio.Services;

public enum LauncherUpdateCheckResult
{
    UpToDate,
    UpdateAvailable,
    CheckFailed,
    UpdateNotApplied
}
