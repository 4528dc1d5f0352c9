namespace RalmeRio.Services;

/// <summary>
///     Manages the client install itself — currently just removing it. Uninstall lives here,
///     and not on <see cref="IPatcherService" />, both because it differs from an update in
///     every detail of the UI contract (success flips the launcher's setup status rather than
///     reporting an error) and because a delete implies nothing about the network or new game
///     files arriving the next time someone hits Play.
/// </summary>
public class InstallManager(IInstallPaths installPaths) : IInstallManager
{
    /// <summary>
    /// Reports failure through the result and never throws for IO or access errors. Deleting paths
    /// that are already gone counts as success, so running uninstall twice is harmless.
    /// </summary>
    public InstallOperationResult TryUninstall()
    {
        // Checked before anything is deleted, because a running game would lock its files and
        // leave a half-removed install behind.
        if (GameProcessGuard.IsGameRunning(installPaths.GameDirectory))
        {
            return InstallOperationResult.Fail("Please close the game before uninstalling.");
        }

        try
        {
            if (Directory.Exists(installPaths.GameDirectory))
            {
                Directory.Delete(installPaths.GameDirectory, true);
            }

            if (Directory.Exists(installPaths.StagingDirectory))
            {
                Directory.Delete(installPaths.StagingDirectory, true);
            }

            // File.Delete does nothing for a missing file, so these need no existence check,
            // unlike the two directories above.
            File.Delete(installPaths.InstalledManifestPath);
            File.Delete(installPaths.PatchJournalPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return InstallOperationResult.Fail("Could not remove the install: " + ex.Message);
        }

        return InstallOperationResult.Ok();
    }
}
