namespace RalmeRio.Services.Analytics;

/// <summary>
/// The install's random identifier, minted on the first boot that has no valid one on file.
/// Losing it re-counts the crew; nothing is recoverable from its value.
/// </summary>
public static class InstallIdStore
{
    public const string FileName = "install-id.txt";
    private const string AppDirectoryName = "RalmeRio";

    /// <summary>Per-user application data on both launcher targets.</summary>
    public static string DefaultDirectory()
    {
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", AppDirectoryName);
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppDirectoryName);
    }

    /// <summary>Returns the id on file, minting and persisting one when there is none or when the
    /// file cannot be read.</summary>
    public static string LoadOrCreate(string directory)
    {
        var path = Path.Combine(directory, FileName);
        try
        {
            // A file that exists but fails validation falls through and is replaced with a fresh
            // id.
            if (File.Exists(path) && TryParse(File.ReadAllText(path), out var existing))
            {
                return existing;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unreadable is not an id: mint one below rather than emitting nothing.
        }

        var minted = Guid.NewGuid().ToString("D");
        // Failures here are not caught, so a directory that cannot be written makes this throw to
        // the caller.
        Directory.CreateDirectory(directory);
        // Writing to a side file and moving it into place means a crash mid-write never leaves a
        // half-written id at the final path.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, minted);
        File.Move(temporary, path, overwrite: true);
        return minted;
    }

    /// <summary>Accepts only a canonical, non-empty GUID, so a damaged file is replaced rather than
    /// stamped into every row.</summary>
    public static bool TryParse(string? text, out string id)
    {
        id = string.Empty;
        var trimmed = text?.Trim();
        // The length check rejects braced or parenthesised forms before parsing; the all-zero GUID
        // is refused as not random.
        if (trimmed is null || trimmed.Length != 36 || !Guid.TryParseExact(trimmed, "D", out var parsed)
            || parsed == Guid.Empty)
        {
            return false;
        }

        // Re-formatting normalises case, so the stored and emitted id is always lowercase.
        id = parsed.ToString("D");
        return true;
    }
}
