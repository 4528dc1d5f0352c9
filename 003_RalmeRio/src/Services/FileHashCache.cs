using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRio.Services;

/// <summary>
/// Persists SHA-256 hashes of extracted tree files so a clean-state check does not
/// re-hash unchanged files every launch. Staleness is detected from size and UTC
/// mtime. An unreadable or malformed cache is treated as empty.
/// </summary>
internal sealed class FileHashCache
{
    /// <summary>
    /// A file whose mtime falls within this window before the hash time might be
    /// hashed again before a later same-tick write lands, so it is never written
    /// to the cache.
    /// </summary>
    private static readonly TimeSpan RecentWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// One cached hash per file path. An entry is reused only while both size and UTC mtime ticks
    /// still equal the file's current values.
    /// </summary>
    public sealed record Entry(
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("mtime_utc_ticks")] long MtimeUtcTicks,
        [property: JsonPropertyName("sha256")] string Sha256);

    /// <summary>
    /// The on-disk shape. The JSON property names are the persisted format, so renaming them makes
    /// every existing cache load as empty.
    /// </summary>
    private sealed record Document(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("files")] Dictionary<string, Entry> Files);

    public const string FileName = "launcher-hash-cache.json";

    /// <summary>
    /// The only persisted format this launcher writes or reads. Unknown versions
    /// are treated as an empty cache.
    /// </summary>
    private const int FormatVersion = 1;

    private readonly string path;

    public FileHashCache(string path)
    {
        this.path = path;
    }

    public Dictionary<string, Entry> Load()
    {
        // Keys compare case-insensitively, so two stored paths that differ only in case collapse
        // into one entry, and the later one wins.
        var entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var stream = File.OpenRead(path);
            var document = JsonSerializer.Deserialize<Document>(stream);
            // A null document, another version or a missing files map all produce an empty cache
            // rather than an error.
            if (document?.Version != FormatVersion || document.Files == null)
            {
                return entries;
            }

            foreach (var (filePath, entry) in document.Files)
            {
                // Null entries and entries with an empty hash are dropped, so callers never see a
                // blank hash.
                if (entry is { Sha256.Length: > 0 })
                {
                    entries[filePath] = entry;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Entries copied before a failure are discarded, so a partly read cache is never used.
            entries.Clear();
        }

        return entries;
    }

    /// <summary>
    /// Only size and mtime are compared. A change that keeps both unchanged is not detected here.
    /// </summary>
    public static bool Matches(Entry entry, long size, long mtimeUtcTicks)
    {
        return entry.Size == size && entry.MtimeUtcTicks == mtimeUtcTicks;
    }

    /// <summary>
    /// A file whose mtime is within the recent window relative to <paramref
    /// name="hashedAtUtc"/> can be written again before its new mtime is observed,
    /// so a cached hash could later match changed bytes. Such files are hashed
    /// fresh every time and never persisted.
    /// </summary>
    public static bool IsSafeToStore(long mtimeUtcTicks, DateTime hashedAtUtc)
    {
        // Example: a file hashed at 12:00:10 must have an mtime strictly before 12:00:07 to be
        // stored.
        var cutoffUtcTicks = (hashedAtUtc - RecentWindow).Ticks;
        return mtimeUtcTicks < cutoffUtcTicks;
    }

    /// <summary>
    /// Removes the persisted cache so the next check hashes everything fresh.
    /// A missing or unremovable file is ignored: verification never depends on it.
    /// </summary>
    public static void Delete(string path)
    {
        try
        {
            // File.Delete does nothing when the file is absent, so no catch is needed for that
            // case.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Save(Dictionary<string, Entry> entries)
    {
        try
        {
            // Written via a temp file and then replaced, so an interrupted save
            // cannot leave the cache truncated, empty, or partially written.
            var temporaryPath = path + ".tmp";
            // The stream is disposed before the move, so the temp file is complete and unlocked
            // when it replaces the cache.
            using (var stream = File.Create(temporaryPath))
            {
                JsonSerializer.Serialize(stream, new Document(FormatVersion, entries));
            }

            // A failed save leaves the previous cache in place. The next launch simply hashes more
            // files.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
