/*
 * Supplies the game, staging, installed-manifest and patch-journal locations as path strings.
 */
namespace RalmeRio.Services;

public interface IInstallPaths
{
    string GameDirectory { get; }
    string StagingDirectory { get; }
    string InstalledManifestPath { get; }
    string PatchJournalPath { get; }
}
