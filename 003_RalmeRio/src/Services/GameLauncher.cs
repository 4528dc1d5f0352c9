/*
 * Checks that the platform's game entry exists in the install paths' game directory and starts it,
 * returning failure as a message instead of throwing. IsInstalled and TryLaunch both resolve the
 * entry through GameEntryPath: the bundle on macOS and the executable on any other platform.
 * IsRunning asks GameProcessGuard, scoped to the same game directory.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RalmeRio.Services;

/// <summary>
/// Launches the installed game. Windows runs the executable directly; macOS asks
/// the OS to open the .app bundle.
/// </summary>
public class GameLauncher : IGameLauncher
{
    private const string WindowsExecutableName = "TaskbarFantasy.exe";
    private const string MacBundleName = "TaskbarFantasy.app";

    private readonly IInstallPaths installPaths;

    public GameLauncher(IInstallPaths installPaths)
    {
        this.installPaths = installPaths;
    }

    private string GameEntryPath => Path.Combine(
        installPaths.GameDirectory,
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? MacBundleName : WindowsExecutableName);

    /// <summary>
    /// On macOS the bundle is a directory, so a plain file check would never find it.
    /// </summary>
    public bool IsInstalled =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? Directory.Exists(GameEntryPath)
            : File.Exists(GameEntryPath);

    public bool IsRunning => GameProcessGuard.IsGameRunning(installPaths.GameDirectory);

    public bool TryLaunch(out string? errorMessage)
    {
        if (!IsInstalled)
        {
            errorMessage = "Game executable not found. Try updating again.";
            return false;
        }

        try
        {
            ProcessStartInfo startInfo;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // `open` hands the bundle to LaunchServices and returns.
                startInfo = new ProcessStartInfo("/usr/bin/open")
                {
                    UseShellExecute = false
                };
                startInfo.ArgumentList.Add(GameEntryPath);
            }
            else
            {
                // Shell execution starts the executable with the game folder as its current
                // directory.
                startInfo = new ProcessStartInfo(GameEntryPath)
                {
                    WorkingDirectory = installPaths.GameDirectory,
                    UseShellExecute = true
                };
            }

            // The returned process is discarded, so success means only that the start call
            // returned without throwing.
            Process.Start(startInfo);
            errorMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = $"Could not launch the game: {ex.Message}";
            return false;
        }
    }
}
