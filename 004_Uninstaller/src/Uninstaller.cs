using System.Text.Json;
using Microsoft.Win32;
using Uninstaller;

// Removes an install of Taskbar Fantasy Launcher. Discovers everything from the uninstall registry
// key the installer wrote, then removes the install folder's managed payload, the Start Menu group,
// the Desktop shortcut, and the registry key itself. The save directory chosen in the launcher
// settings has its channel folders removed, and is itself removed when that leaves it empty.
UninstallOperationResult result = UninstallOperation.Run();
// Exit code 1 on any failure with the reason on stderr, 0 on success.
if (!result.Success)
{
    Console.Error.WriteLine(result.ErrorMessage);
    return 1;
}

Console.WriteLine("Taskbar Fantasy Launcher has been uninstalled.");
return 0;

namespace Uninstaller
{
    /// <summary>
    ///     Removes the per-user install the installer wrote to the uninstall registry key, plus the
    ///     shortcuts it created. Files that cannot be deleted, such as this process's own executable,
    ///     are left behind.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class UninstallOperation
    {
        public const string RegistryKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaskbarFantasyLauncher";

        private const string LauncherExeName = "RalmeRio.exe";
        private const string GameDataFolderName = "GameData";
        private const string StartMenuGroupName = "Taskbar Fantasy";
        private const string DesktopShortcutName = "Taskbar Fantasy.lnk";

        /// <summary>Uninstalls the registered install, removing the shortcut from the user's Desktop directory.</summary>
        public static UninstallOperationResult Run()
        {
            return Run(RegistryKeyPath, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        /// <summary>
        ///     Uninstalls the per-user install registered at <paramref name="registryKeyPath"/> for
        ///     the current user. <paramref name="desktopDirectory"/> is where the Desktop shortcut is
        ///     looked for and removed; when it is null no Desktop shortcut is removed.
        /// </summary>
        public static UninstallOperationResult Run(string registryKeyPath, string? desktopDirectory = null)
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(registryKeyPath);
            if (key == null)
            {
                return UninstallOperationResult.Fail("No Taskbar Fantasy Launcher install was found registered for this user.");
            }

            if (key.GetValue("InstallLocation") is not string installLocation || string.IsNullOrWhiteSpace(installLocation))
            {
                return UninstallOperationResult.Fail("The registered install has no InstallLocation recorded.");
            }

            // Guards against deleting an arbitrary folder if InstallLocation was edited or points
            // somewhere else: nothing is removed unless the launcher executable is actually there.
            if (!File.Exists(Path.Combine(installLocation, LauncherExeName)))
            {
                return UninstallOperationResult.Fail($"Refusing to uninstall: {LauncherExeName} not found at the registered install location ({installLocation}).");
            }

            // Any IOException or UnauthorizedAccessException from these steps aborts with a
            // message, leaving the registry key for a retry; steps already done stay done.
            try
            {
                string gameData = Path.Combine(installLocation, GameDataFolderName);
                if (Directory.Exists(gameData))
                {
                    Directory.Delete(gameData, recursive: true);
                }

                RemoveChosenGameDataFolder(installLocation);
                RemoveStartMenuShortcut();
                // Null skips the Desktop shortcut entirely; the parameterless Run always supplies
                // the user's Desktop directory.
                if (desktopDirectory != null)
                {
                    string desktopShortcut = Path.Combine(desktopDirectory, DesktopShortcutName);
                    if (File.Exists(desktopShortcut))
                    {
                        File.Delete(desktopShortcut);
                    }
                }

                // Runs last among the removals because the settings file read by
                // RemoveChosenGameDataFolder lives in the install folder and would be gone
                // otherwise.
                DeleteDirectoryContentsExceptSelf(installLocation);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return UninstallOperationResult.Fail("Could not remove the install: " + ex.Message);
            }

            // Only reached when every removal step above succeeded, so a failed uninstall keeps
            // the key and can be rerun; a missing key is ignored rather than thrown.
            Registry.CurrentUser.DeleteSubKeyTree(registryKeyPath, throwOnMissingSubKey: false);
            return UninstallOperationResult.Ok();
        }

        /// <summary>
        ///     Removes the custom save directory the user chose during install by reading the
        ///     <c>game_data_directory</c> override from the managed launcher settings file, if present.
        ///     A malformed settings file or one without such an override is not an error: the install is
        ///     still removed, it just has no custom directory to delete.
        /// </summary>
        public static void RemoveChosenGameDataFolder(string installLocation)
        {
            string settingsPath = Path.Combine(installLocation, "launcher-settings.json");
            if (!File.Exists(settingsPath))
            {
                return;
            }

            string? gameDataDirectory;
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                // A missing property, or one that is not a JSON string such as null or a number,
                // yields null and the method returns without deleting anything.
                gameDataDirectory = document.RootElement.TryGetProperty("game_data_directory", out JsonElement value)
                                   && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
            }
            catch (JsonException)
            {
                return;
            }

            // A relative path is rejected because it would resolve against the current directory
            // rather than a location the user chose.
            if (string.IsNullOrWhiteSpace(gameDataDirectory) || !Path.IsPathFullyQualified(gameDataDirectory) || !Directory.Exists(gameDataDirectory))
            {
                return;
            }

            foreach (string channel in new[] { "production", "develop" })
            {
                string channelDir = Path.Combine(gameDataDirectory, channel);
                if (Directory.Exists(channelDir))
                {
                    Directory.Delete(channelDir, recursive: true);
                }
            }

            // Removed only when empty, so anything else the user kept in the chosen folder
            // survives; only the two channel folders are ever deleted from it.
            if (!Directory.EnumerateFileSystemEntries(gameDataDirectory).Any())
            {
                Directory.Delete(gameDataDirectory);
            }
        }

        /// <summary>
        ///     Deletes every file under <paramref name="installLocation"/> except this process's own
        ///     executable (which must stay running while it finishes), then empties/removes any remaining
        ///     subdirectories.
        /// </summary>
        private static void DeleteDirectoryContentsExceptSelf(string installLocation)
        {
            string? selfFullPath = Environment.ProcessPath;
            foreach (string filePath in Directory.EnumerateFiles(installLocation, "*", SearchOption.AllDirectories))
            {
                // Both sides go through GetFullPath and an ordinal case-insensitive compare, since
                // Windows paths differ in case or form while naming the same file.
                if (selfFullPath != null && string.Equals(Path.GetFullPath(filePath), Path.GetFullPath(selfFullPath), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Per-file failures are swallowed here, unlike the earlier steps, so one locked
                // file cannot stop the rest of the payload from going.
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A locked file is left behind rather than failing the whole uninstall.
                }
            }

            // Longest paths first so a child is removed before its parent; Directory.Delete
            // without recursion only succeeds on an empty directory, leaving folders that still
            // hold locked files in place.
            foreach (string directory in Directory.EnumerateDirectories(installLocation, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                try
                {
                    Directory.Delete(directory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Non-empty (still holding files we couldn't delete) or protected; skip it.
                }
            }
        }

        private static void RemoveStartMenuShortcut()
        {
            // The whole group folder under Programs is removed recursively, including any other
            // entries placed in it.
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", StartMenuGroupName);
            if (Directory.Exists(startMenu))
            {
                Directory.Delete(startMenu, recursive: true);
            }
        }
    }

    /// <summary>Outcome of an uninstall attempt so the caller decides how to present it.</summary>
    public readonly record struct UninstallOperationResult(bool Success, string? ErrorMessage)
    {
        public static UninstallOperationResult Ok()
        {
            return new UninstallOperationResult(Success: true, ErrorMessage: null);
        }

        public static UninstallOperationResult Fail(string errorMessage)
        {
            return new UninstallOperationResult(Success: false, ErrorMessage: errorMessage);
        }
    }
}
