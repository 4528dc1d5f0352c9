using System.IO;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using Avalonia.Threading;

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
}
