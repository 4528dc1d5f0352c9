/*
 * Replaces the installed launcher's files with a staged set, whose relative paths come from
 * staged-files.json in the staging folder. SwapAsync wraps SwapCoreAsync so that any exception
 * becomes a failed SwapResult. The core first sorts the target's existing files into local state,
 * leftover backups and extras that are not on the list. It then moves each current file aside to a
 * .bak path and moves the staged file in, retrying moves that look locked. A failed move restores
 * the backups and removes newly added files; success writes a manifest and deletes backups and
 * extras.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Updater;

public static class UpdateSwapper
{
    public const string LauncherManifestFileName = "installed-launcher-manifest.json";
    public const string LauncherSettingsFileName = "launcher-settings.json";
    public const string LauncherHashCacheFileName = "launcher-hash-cache.json";
    public const string UpdateLogFileName = "launcher-update.log";
    public const string UpdateAttemptFileName = "launcher-update-attempt.json";
    private const string StagingFolderName = "Staging";
    private const string GameDataFolderName = "GameData";
    /// <summary>
    /// With the defaults, a locked move is tried 8 times with 500 ms between tries, so at most 7
    /// waits (about 3.5 seconds) before the error escapes.
    /// </summary>
    private static readonly TimeSpan DefaultLockRetryDelay = TimeSpan.FromMilliseconds(500);
    private const int LockRetryAttempts = 8;

    /// <summary>
    /// Returns true if the process exits within the timeout or no process has that id
    /// (GetProcessById throws ArgumentException then). Returns false if the timeout cancels the
    /// wait first.
    /// </summary>
    public static async Task<bool> WaitForProcessExitAsync(int pid, TimeSpan timeout)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return true;
        }

        using (process)
        {
            try
            {
                using CancellationTokenSource timer = new(timeout);
                await process.WaitForExitAsync(timer.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Expects a relative path with forward slashes. Files matching here are never counted as
    /// extras, so cleanup after a swap leaves settings, logs, caches, the attempt file, Staging and
    /// GameData alone.
    /// </summary>
    private static bool IsLocalState(string relativePath) =>
        relativePath.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, LauncherManifestFileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, LauncherSettingsFileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, LauncherHashCacheFileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, UpdateLogFileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, UpdateAttemptFileName, StringComparison.OrdinalIgnoreCase)
        || relativePath.StartsWith(StagingFolderName + "/", StringComparison.OrdinalIgnoreCase)
        || relativePath.StartsWith(GameDataFolderName + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Callers always get a SwapResult rather than an exception. The retry delay defaults to 500 ms
    /// when none is given.
    /// </summary>
    public static async Task<SwapResult> SwapAsync(
        string stagingDir,
        string targetDir,
        UpdaterLog? log = null,
        TimeSpan? lockRetryDelay = null)
    {
        try
        {
            return await SwapCoreAsync(stagingDir, targetDir, log, lockRetryDelay ?? DefaultLockRetryDelay);
        }
        catch (Exception exception)
        {
            log?.Write($"swap crashed: {exception}");
            return SwapResult.Fail("Update failed: " + exception.Message);
        }
    }

    private static async Task<SwapResult> SwapCoreAsync(string stagingDir, string targetDir, UpdaterLog? log, TimeSpan lockRetryDelay)
    {
        string listPath = Path.Combine(stagingDir, "staged-files.json");
        if (!File.Exists(listPath))
        {
            return SwapResult.Fail("Staged file list not found at " + listPath + ".");
        }

        StagedFileList? list;
        try
        {
            await using FileStream input = File.OpenRead(listPath);
            list = await JsonSerializer.DeserializeAsync<StagedFileList>(input);
        }
        catch (JsonException exception)
        {
            return SwapResult.Fail("Could not read the staged file list: " + exception.Message);
        }

        // DeserializeAsync yields null when the file holds the JSON literal null.
        if (list == null)
        {
            return SwapResult.Fail("Staged file list was empty.");
        }

        log?.Write($"swapping {list.RelativePaths.Count} files for version {list.Version} build {(list.BuildNumber?.ToString() ?? "-")}");
        Directory.CreateDirectory(targetDir);

        // Case-insensitive, so an installed "Launcher.DLL" matches "launcher.dll" on the list and
        // is not deleted as an extra.
        HashSet<string> wanted = new(list.RelativePaths, StringComparer.OrdinalIgnoreCase);
        List<(string Target, string Backup)> moved = new();
        List<string> newFiles = new();
        List<string> extraFiles = new();
        List<string> staleBackups = new();

        foreach (string file in Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories))
        {
            // Separators are normalised to '/' so this path compares in the same form as the list
            // entries and the prefixes in IsLocalState.
            string relative = Path.GetRelativePath(targetDir, file).Replace('\\', '/');
            if (IsLocalState(relative))
            {
                // Only .bak files outside Staging and GameData are treated as leftovers from an
                // earlier swap. Backups inside those folders are kept.
                if (relative.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                    && !relative.StartsWith(StagingFolderName + "/", StringComparison.OrdinalIgnoreCase)
                    && !relative.StartsWith(GameDataFolderName + "/", StringComparison.OrdinalIgnoreCase))
                {
                    staleBackups.Add(file);
                }
            }
            else if (!wanted.Contains(relative))
            {
                extraFiles.Add(file);
            }
        }

        // Clearing old backups first lets FreeBackupPath usually pick the plain name.bak.
        foreach (string stale in staleBackups)
        {
            TryDelete(stale, log);
        }

        try
        {
            foreach (string relative in list.RelativePaths)
            {
                string fresh = Path.Combine(stagingDir, relative);
                string target = Path.Combine(targetDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                // The existing file is moved aside rather than overwritten so the rollback can put
                // it back. Each pair is recorded only after its move succeeds.
                if (File.Exists(target))
                {
                    string backup = FreeBackupPath(target);
                    await MoveWithRetryAsync(target, backup, lockRetryDelay, log);
                    moved.Add((target, backup));
                }
                else
                {
                    newFiles.Add(target);
                }

                await MoveWithRetryAsync(fresh, target, lockRetryDelay, log);
            }
        }
        catch (Exception exception)
        {
            log?.Write($"swap failed, rolling back: {exception.GetType().Name}: {exception.Message}");
            // For each backed-up file, whatever now sits at the target is deleted and the backup
            // is moved back. A failure on one file is logged and the loop carries on. Extras were
            // never touched, so they need no restoring.
            foreach ((string target, string backup) in moved)
            {
                try
                {
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }

                    File.Move(backup, target);
                }
                catch (Exception restoreException)
                {
                    log?.Write($"could not restore {Path.GetFileName(target)}: {restoreException.Message}");
                }
            }

            // Files in newFiles did not exist before the swap, so removing them returns the folder
            // to its earlier contents.
            foreach (string added in newFiles)
            {
                TryDelete(added, log);
            }

            return SwapResult.Fail("Update failed and was rolled back: " + exception.Message);
        }

        // By this point all files are in place, so a failed manifest write is only logged and the
        // swap still reports success.
        try
        {
            InstalledLauncherManifest manifest = new(
                1,
                list.Version,
                list.BuildNumber);
            await File.WriteAllTextAsync(
                Path.Combine(targetDir, LauncherManifestFileName),
                JsonSerializer.Serialize(manifest));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log?.Write("could not write installed-launcher-manifest.json: " + exception.Message);
        }

        // Backups and extras are deleted only after every move has succeeded. Files that cannot be
        // deleted are logged and left behind.
        foreach ((string _, string backup) in moved)
        {
            TryDelete(backup, log);
        }

        foreach (string extra in extraFiles)
        {
            TryDelete(extra, log);
        }

        log?.Write("swap done");
        return SwapResult.Ok();
    }

    /// <summary>
    /// If name.bak still exists, for example a stale backup that could not be deleted, a
    /// GUID-suffixed name such as app.exe.&lt;32 hex digits&gt;.bak avoids overwriting it.
    /// </summary>
    private static string FreeBackupPath(string targetPath)
    {
        string candidate = targetPath + ".bak";
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        return targetPath + "." + Guid.NewGuid().ToString("N") + ".bak";
    }

    private static async Task MoveWithRetryAsync(string from, string to, TimeSpan delay, UpdaterLog? log)
    {
        // On attempts 1 to 7, a possibly-locked error is logged and followed by a wait. On attempt
        // 8, or for any other error, the exception reaches SwapCoreAsync, which rolls back.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(from, to, overwrite: true);
                return;
            }
            catch (Exception exception) when (attempt < LockRetryAttempts && IsPossiblyLocked(exception))
            {
                log?.Write($"{Path.GetFileName(to)} is locked ({exception.Message}), retry {attempt}");
                await Task.Delay(delay);
            }
        }
    }

    /// <summary>
    /// Missing-file and missing-directory errors are not retried, because waiting cannot fix them.
    /// Other IO errors and access denials may come from a file still held open.
    /// </summary>
    private static bool IsPossiblyLocked(Exception exception) =>
        exception is UnauthorizedAccessException
        or (IOException and not (FileNotFoundException or DirectoryNotFoundException));

    /// <summary>
    /// A path that does not exist is skipped. Only IO and access errors are swallowed; any other
    /// exception propagates.
    /// </summary>
    private static void TryDelete(string path, UpdaterLog? log)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log?.Write("could not delete " + Path.GetFileName(path) + " (left behind): " + exception.Message);
        }
    }

    /// <summary>
    /// The files and download_base_url properties are written here as an empty array and an empty
    /// string. build_number is left out of the JSON when it is null.
    /// </summary>
    private sealed record InstalledLauncherManifest(
        [property: JsonPropertyName("schema_version")] int SchemaVersion,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("files")] object[] Files,
        [property: JsonPropertyName("download_base_url")] string DownloadBaseUrl,
        [property: JsonPropertyName("build_number"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? BuildNumber)
    {
        public InstalledLauncherManifest(int schemaVersion, string version, int? buildNumber)
            : this(schemaVersion, version, Array.Empty<object>(), string.Empty, buildNumber) { }
    }
}
