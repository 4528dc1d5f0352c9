namespace RalmeRio.Services;

/// <summary>
/// The mutable, user-chosen game data folder. Defaults to <see cref="DefaultRoot"/>;
/// resets to it whenever the chosen folder is unset, unusable, or equals the
/// default. Safe for concurrent reads from update workers.
/// </summary>
public sealed class GameDataLocation
{
    /// <summary>
    /// Null means the default is in use. Volatile lets update workers read the latest choice
    /// without a lock.
    /// </summary>
    private volatile string? chosen;

    public GameDataLocation(string defaultRoot, string? saved = null)
    {
        DefaultRoot = defaultRoot;
        // A saved folder that equals the default is kept here as custom. Only Set folds it back to
        // null.
        chosen = Normalize(saved);
    }

    public string DefaultRoot { get; }

    public string Root => chosen ?? DefaultRoot;

    public bool IsCustom => chosen != null;

    public void Set(string? folder)
    {
        var normalized = Normalize(folder);
        // Choosing the default folder explicitly is stored as no choice, so IsCustom stays false.
        chosen = normalized != null && !SamePath(normalized, DefaultRoot) ? normalized : null;
    }

    public static string? Normalize(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        try
        {
            // Relative paths are rejected rather than resolved against the current directory.
            // Trailing separators are trimmed so that "C:\Games\" and "C:\Games" compare equal; a
            // root such as "C:\" or "/" keeps its own.
            return Path.IsPathFullyQualified(folder)
                ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))
                : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates <paramref name="folder"/> and proves it is writable by creating and
    /// deleting a uniquely named file. Returns a plain-language error on failure.
    /// </summary>
    public static string? CheckWritable(string folder)
    {
        var normalized = Normalize(folder);
        if (normalized == null)
        {
            return "That folder cannot be used. Choose another folder.";
        }

        try
        {
            Directory.CreateDirectory(normalized);
            // A unique name keeps the probe from colliding with an existing file or with a
            // concurrent check.
            var probePath = Path.Combine(normalized, ".melsavia-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probePath, "ok");
            File.Delete(probePath);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return "Could not write to this folder. Choose another folder.";
        }
    }

    private static bool SamePath(string a, string b)
    {
        return string.Equals(
            Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }
}
