using System.Runtime.InteropServices;

namespace RalmeRio.Services;

/// <summary>
///     Which build of this launcher is running, for the mac-aware update check. Windows sends
///     the same platform it always has; macOS adds its architecture, which is how the published
///     manifest gets an entry for each build without one ever overwriting the other.
/// </summary>
public static class LauncherPlatform
{
    /// <summary>
    ///     The operating system alone, without an architecture: <c>macos</c> or <c>windows</c>.
    /// </summary>
    public static string Segment =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos" : "windows";

    /// <summary>
    ///     What the launcher's update list is keyed by. On macOS that is `macos-arm64` or
    ///     `macos-x64`, taken from the architecture the OS reports; everywhere else it is
    ///     <see cref="Segment" /> unchanged.
    /// </summary>
    public static string LauncherManifestSegment =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? "macos-" + (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64")
            : Segment;
}
