/*
 * Checks the uninstaller against a current-user registry entry whose InstallLocation value names a
 * temp install folder, written by Register. One test runs the built Uninstaller.exe with no
 * arguments, so it reads the key at UninstallOperation.RegistryKeyPath; the others call
 * UninstallOperation.Run with a unique key, and one of them also passes a desktop folder. The
 * outcomes checked are what is removed (install contents, the chosen game data, shortcuts, the
 * key) and what is kept (the player's files, and everything when RalmeRio.exe is missing).
 */
using System.Text.Json;
using Microsoft.Win32;
using Uninstaller;

namespace RalmeRio.Tests;

public class UninstallerTests
{
    [Fact]
    public async Task UninstallerRemovesTheRegisteredInstall()
    {
        string workingDirectory = TestEnvironment.TempFolder("uninstall-cwd");
        string install = TestEnvironment.TempFolder("uninstall-install");
        string chosen = TestEnvironment.TempFolder("uninstall-chosen");
        UpdaterTests.Write(install, "RalmeRio.exe", "launcher");
        UpdaterTests.Write(install, "Plugins/lib.dll", "lib");
        UpdaterTests.Write(install, "GameData/production/Game/game.pak", "game");
        // The settings file points game data at a folder outside the install, which the
        // uninstaller must follow to remove it.
        UpdaterTests.Write(install, "launcher-settings.json", JsonSerializer.Serialize(new { game_data_directory = chosen }));
        UpdaterTests.Write(chosen, "production/Game/game.pak", "game");
        UpdaterTests.Write(chosen, "develop/Game/game.pak", "game");
        // On Linux the Start Menu folder is "", so the group resolves under the working directory.
        UpdaterTests.Write(workingDirectory, "Programs/Taskbar Fantasy/Taskbar Fantasy.lnk", "shortcut");
        Register(UninstallOperation.RegistryKeyPath, install);

        (int exitCode, string output) = await UpdaterTests.RunAsync(workingDirectory, "Uninstaller.exe");

        Assert.Equal(0, exitCode);
        Assert.Contains("Taskbar Fantasy Launcher has been uninstalled.", output);
        // The install folder is emptied but itself left in place, while the chosen folder goes
        // entirely.
        Assert.Empty(Directory.GetFileSystemEntries(install));
        Assert.False(Directory.Exists(chosen));
        Assert.False(Directory.Exists(Path.Combine(workingDirectory, "Programs/Taskbar Fantasy")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallOperation.RegistryKeyPath));

        (exitCode, output) = await UpdaterTests.RunAsync(workingDirectory, "Uninstaller.exe");

        // The first run removed the key, so the second finds no registered install and exits with
        // 1.
        Assert.Equal(1, exitCode);
        Assert.Contains("No Taskbar Fantasy Launcher install was found registered for this user.", output);
    }

    [Fact]
    public void TheDesktopShortcutGoesAndAChosenFolderWithOtherFilesStays()
    {
        string install = TestEnvironment.TempFolder("uninstall-install");
        string chosen = TestEnvironment.TempFolder("uninstall-chosen");
        string desktop = TestEnvironment.TempFolder("uninstall-desktop");
        // A fresh key per test keeps these runs from finding each other's entries or the one at
        // RegistryKeyPath.
        string key = @"Software\Tests\" + Guid.NewGuid();
        UpdaterTests.Write(install, "RalmeRio.exe", "launcher");
        UpdaterTests.Write(install, "launcher-settings.json", JsonSerializer.Serialize(new { game_data_directory = chosen }));
        UpdaterTests.Write(chosen, "production/Game/game.pak", "game");
        UpdaterTests.Write(chosen, "my-notes.txt", "the player's own file");
        UpdaterTests.Write(desktop, "Taskbar Fantasy.lnk", "shortcut");
        UpdaterTests.Write(desktop, "Other.lnk", "shortcut");
        Register(key, install);

        UninstallOperationResult result = UninstallOperation.Run(key, desktop);

        Assert.True(result.Success);
        // Only the player's own file remains in the chosen folder, so the folder stays while the
        // game's channel folder inside it is removed.
        Assert.Equal(["my-notes.txt"], Directory.GetFileSystemEntries(chosen).Select(Path.GetFileName));
        // Only the game's shortcut is removed from the desktop folder; other shortcuts there stay.
        Assert.Equal(["Other.lnk"], Directory.GetFileSystemEntries(desktop).Select(Path.GetFileName));
    }

    [Fact]
    public void WithoutTheLauncherAtTheRegisteredPlaceNothingIsRemoved()
    {
        string install = TestEnvironment.TempFolder("uninstall-install");
        string key = @"Software\Tests\" + Guid.NewGuid();
        UpdaterTests.Write(install, "GameData/production/Game/game.pak", "game");
        Register(key, install);

        UninstallOperationResult result = UninstallOperation.Run(key);

        Assert.False(result.Success);
        // RalmeRio.exe was never written to the install, so the operation refuses before removing
        // anything.
        Assert.StartsWith("Refusing to uninstall: RalmeRio.exe not found at the registered install location", result.ErrorMessage);
        Assert.True(File.Exists(Path.Combine(install, "GameData/production/Game/game.pak")));
        // On refusal the registry key is also left in place.
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(key));
    }

    private static void Register(string key, string installLocation)
    {
        using RegistryKey entry = Registry.CurrentUser.CreateSubKey(key);
        entry.SetValue("InstallLocation", installLocation);
    }
}
