/*
 * Launch attempt that reports success and an optional error, plus install and running flags.
 */
namespace RalmeRio.Services;

public interface IGameLauncher
{
    bool TryLaunch(out string? errorMessage);
    bool IsInstalled { get; }
    bool IsRunning { get; }
}
