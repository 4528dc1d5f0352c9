namespace RalmeRio.Services;

/// <summary>
/// On-disk log for the background launcher self-update, capped at 256 KiB.
/// </summary>
internal sealed class LauncherUpdateLog(string directory)
{
    public const string FileName = "launcher-update.log";
    /// <summary>
    /// 256 KiB, that is 262,144 bytes.
    /// </summary>
    private const long MaxBytes = 256 * 1024;
    private readonly object gate = new();

    /// <summary>
    /// The log always lives beside the given directory's other update files, under a fixed name.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(directory, FileName);

    /// <summary>
    /// Appends one line, as the Updater's own log does from the other side: UTC time with
    /// milliseconds and the process id. Past 256 KiB the log starts afresh. Never throws.
    /// </summary>
    public void Write(string message)
    {
        lock (gate)
        {
            try
            {
                // A missing launcher folder is not created just to log into it.
                if (!Directory.Exists(directory))
                {
                    return;
                }

                var info = new FileInfo(Path);
                if (info.Exists && info.Length > MaxBytes)
                {
                    File.Delete(Path);
                }

                File.AppendAllText(Path, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} [launcher {Environment.ProcessId}] {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging must never break the update itself.
            }
        }
    }
}
