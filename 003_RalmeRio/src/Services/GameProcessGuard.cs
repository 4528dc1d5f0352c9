/*
 * Decides whether the game is running by scanning a process list. A process counts when its name
 * matches a known game name, or when a directory is given and the process's executable path lies
 * under it. Processes that report no threads are skipped. The three-argument overload takes the
 * listing as a function, while the other overloads use the live system list. Executable paths are
 * read lazily and memoized per id and name in a shared concurrent cache, which is cleared once it
 * grows past its limit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace RalmeRio.Services;

/// <summary>
/// ReadExecutablePath is only invoked when a directory is given and the name did not match, so path
/// reads happen only when needed.
/// </summary>
public readonly record struct RunningProcess(
    string Name,
    Func<string?> ReadExecutablePath,
    bool HasThreads = true);

public static class GameProcessGuard
{
    /// <summary>
    /// Past this count the whole cache is cleared when the next listing begins, which keeps it from
    /// growing without bound.
    /// </summary>
    private const int ExecutablePathCacheLimit = 4096;

    /// <summary>
    /// Names the game's process can carry: "TaskbarFantasy.exe" on Windows and
    /// "TaskbarFantasy.app" on macOS map to the process name "TaskbarFantasy".
    /// </summary>
    private static readonly string[] GameProcessNames = ["TaskbarFantasy", "Taskbar Fantasy"];

    /// <summary>
    /// Keyed on id and name together, so a reused id under another name does not reuse its path; a
    /// null result is cached too, so a failed read is not retried for that pair.
    /// </summary>
    private static readonly ConcurrentDictionary<(int ProcessId, string ProcessName), string?> ExecutablePathCache =
        new();

    public static bool IsGameRunning()
    {
        return IsGameRunning(null);
    }

    public static bool IsGameRunning(string? gameDirectory)
    {
        return IsGameRunning(gameDirectory, ListSystemProcesses);
    }

    public static bool IsGameRunning(
        string? gameDirectory,
        Func<IEnumerable<RunningProcess>> listProcesses)
    {
        var directoryPrefix = NormalizeDirectoryPrefix(gameDirectory);
        foreach (var process in listProcesses())
        {
            // TryHasThreads answers true when the count cannot be read, so only a confirmed
            // zero-thread process is skipped.
            if (!process.HasThreads)
            {
                continue;
            }

            // A name match returns before any executable path is read.
            if (MatchesGameName(process.Name))
            {
                return true;
            }

            if (directoryPrefix != null && IsInsideDirectory(process, directoryPrefix))
            {
                return true;
            }
        }

        return false;
    }

    private static bool MatchesGameName(string processName)
    {
        // At most one suffix is removed: " TaskbarFantasy.exe " becomes "TaskbarFantasy" and
        // matches, and "Taskbar Fantasy.app" matches the second name.
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^".exe".Length];
        }
        else if (name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^".app".Length];
        }

        return GameProcessNames.Any(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsInsideDirectory(RunningProcess process, string directoryPrefix)
    {
        string? executablePath;
        try
        {
            // Any failure, whether thrown by the reader or by GetFullPath on a bad path, counts as
            // not inside the directory.
            executablePath = process.ReadExecutablePath();
            if (string.IsNullOrEmpty(executablePath))
            {
                return false;
            }

            executablePath = Path.GetFullPath(executablePath);
        }
        catch (Exception)
        {
            return false;
        }

        return executablePath.StartsWith(directoryPrefix, PathComparison);
    }

    private static string? NormalizeDirectoryPrefix(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // The trailing separator keeps siblings apart: "C:\Games\TF" becomes the prefix
        // "C:\Games\TF\", so "C:\Games\TF2\x.exe" does not match.
        return fullPath + Path.DirectorySeparatorChar;
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private static IEnumerable<RunningProcess> ListSystemProcesses()
    {
        // This method is an iterator, so this check runs only when enumeration begins.
        if (ExecutablePathCache.Count > ExecutablePathCacheLimit)
        {
            ExecutablePathCache.Clear();
        }

        var processes = Process.GetProcesses();
        try
        {
            // The current process is excluded so it never counts as the game, even if its
            // executable lies under the directory.
            var ownId = Environment.ProcessId;
            foreach (var process in processes)
            {
                if (process.Id == ownId || !TryReadName(process, out var name))
                {
                    continue;
                }

                var key = (process.Id, name);
                yield return new RunningProcess(
                    name,
                    () => ExecutablePathCache.GetOrAdd(key, _ => TryReadExecutablePath(process)),
                    TryHasThreads(process));
            }
        }
        finally
        {
            // Runs when enumeration finishes or is abandoned, including an early return from
            // IsGameRunning.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private static bool TryHasThreads(Process process)
    {
        try
        {
            return process.Threads.Count > 0;
        }
        catch (Exception)
        {
            return true;
        }
    }

    private static bool TryReadName(Process process, out string name)
    {
        try
        {
            name = process.ProcessName;
            return true;
        }
        catch (Exception)
        {
            name = string.Empty;
            return false;
        }
    }

    private static string? TryReadExecutablePath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
