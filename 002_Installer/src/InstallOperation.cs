/*
 * Installs a launcher for the current user: the embedded zip payload is extracted into a fresh
 * temp staging folder, copied into the install directory, then a JSON manifest, a Start Menu
 * group, an optional desktop shortcut and an uninstall registry entry under HKCU are written. The
 * public methods look up the real shell folders and embedded resources and pass them to internal
 * overloads, which take every location, the registry key and a payload stream factory as
 * parameters. Removing a previous install deletes the same folder, shortcuts and key in turn.
 * Progress is reported at 0, 60, 90 and 100 percent.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace Installer;

[SupportedOSPlatform("windows")]
public static class InstallOperation
{
    /// <summary>
    /// Relative to HKCU; the InstallLocation value stored here is read back by
    /// TryReadRegisteredInstallLocation, and the whole key tree is deleted by
    /// TryRemovePreviousInstall.
    /// </summary>
    public const string RegistryKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaskbarFantasyLauncher";

    private const string LauncherExeName = "RalmeRio.exe";
    private const string UninstallerExeName = "Uninstaller.exe";
    private const string StartMenuGroupName = "Taskbar Fantasy";
    /// <summary>
    /// The same file name is used for the Start Menu launcher shortcut and the desktop one, so
    /// removing the desktop shortcut looks for this name.
    /// </summary>
    public const string DesktopShortcutName = "Taskbar Fantasy.lnk";
    private const string LauncherPayloadResourceName = "Installer.LauncherPayload.zip";

    public static string? TryReadRegisteredInstallLocation()
    {
        return TryReadRegisteredInstallLocation(RegistryKeyPath);
    }

    internal static string? TryReadRegisteredInstallLocation(string registryKeyPath)
    {
        using RegistryKey? entry = Registry.CurrentUser.OpenSubKey(registryKeyPath);
        // Yields null when the key is missing, the value is missing, or the value is not a string.
        return entry?.GetValue("InstallLocation") as string;
    }

    public static void TryRemovePreviousInstall(string previousInstallLocation)
    {
        TryRemovePreviousInstall(
            previousInstallLocation,
            RegistryKeyPath,
            ResolveStartMenuGroupDirectory(),
            ResolveDesktopDirectory());
    }

    /// <summary>
    /// Steps run in order: folder, Start Menu group, desktop shortcut, registry key. Only IO and
    /// access errors are swallowed, and the first one skips the remaining steps, so a locked file
    /// in the old folder leaves its shortcuts and registry key in place; any other exception
    /// propagates.
    /// </summary>
    internal static void TryRemovePreviousInstall(
        string previousInstallLocation,
        string registryKeyPath,
        string startMenuGroupDirectory,
        string? desktopDirectory = null)
    {
        try
        {
            if (Directory.Exists(previousInstallLocation))
            {
                Directory.Delete(previousInstallLocation, true);
            }

            RemoveStartMenuShortcut(startMenuGroupDirectory);
            if (desktopDirectory != null)
            {
                RemoveDesktopShortcut(desktopDirectory);
            }

            // The false argument makes a missing key a no-op instead of an error.
            Registry.CurrentUser.DeleteSubKeyTree(registryKeyPath, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static Task RunAsync(
        string installDirectory,
        bool createDesktopShortcut,
        IProgress<InstallProgressReport> progress,
        CancellationToken cancellationToken)
    {
        // Runs on the thread pool: extracting and copying are synchronous, and on the UI thread
        // they would freeze the window (ring and status included) until the install ends.
        return Task.Run(() => RunAsync(
            installDirectory,
            RegistryKeyPath,
            ResolveStartMenuGroupDirectory(),
            OpenEmbeddedPayloadZip,
            ReadEmbeddedPayloadVersion(),
            progress,
            cancellationToken,
            createDesktopShortcut ? ResolveDesktopDirectory() : null));
    }

    internal static async Task RunAsync(
        string installDirectory,
        string registryKeyPath,
        string startMenuGroupDirectory,
        Func<Stream> payloadZipStreamFactory,
        string payloadVersion,
        IProgress<InstallProgressReport> progress,
        CancellationToken cancellationToken,
        string? desktopDirectory = null)
    {
        progress.Report(new InstallProgressReport("Extracting files...", 0));

        // A GUID subfolder gives each run its own staging directory, so a folder left by an
        // earlier run is never mixed into this one.
        string stagingDirectory = Path.Combine(
            Path.GetTempPath(),
            "RalmeRioInstall",
            Guid.NewGuid().ToString());
        Directory.CreateDirectory(stagingDirectory);

        try
        {
            // Cancellation is only checked after the whole payload is extracted, and again by the
            // manifest write; copying and shortcut creation do not observe the token.
            ExtractPayload(payloadZipStreamFactory, stagingDirectory);
            cancellationToken.ThrowIfCancellationRequested();

            progress.Report(new InstallProgressReport("Installing...", 60));
            Directory.CreateDirectory(installDirectory);
            // Existing files are overwritten; files already in the install directory that are not
            // in the payload stay where they are.
            CopyDirectoryContents(stagingDirectory, installDirectory);

            progress.Report(new InstallProgressReport("Finishing up...", 90));
            await WriteInstalledManifestAsync(installDirectory, payloadVersion, cancellationToken);
            CreateStartMenuShortcut(installDirectory, startMenuGroupDirectory);
            if (desktopDirectory != null)
            {
                CreateDesktopShortcut(installDirectory, desktopDirectory);
            }
            // Written last, so if any earlier step throws, no uninstall entry points at a partial
            // install.
            WriteUninstallRegistryEntry(registryKeyPath, installDirectory, payloadVersion);

            progress.Report(new InstallProgressReport("Done", 100));
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so staging is removed even if the
            // payload stream factory throws.
            if (Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, true);
            }
        }
    }

    private static string ResolveStartMenuGroupDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs",
            StartMenuGroupName);
    }

    private static string ResolveDesktopDirectory()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private static Stream OpenEmbeddedPayloadZip()
    {
        // The factory is called inside ExtractPayload, so this exception is raised inside
        // RunAsync's try block and staging still gets cleaned up.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(LauncherPayloadResourceName)
            ?? throw new ManifestException(
                $"Embedded resource '{LauncherPayloadResourceName}' was not found. The installer was not published with a bundled launcher payload.");
    }

    private static void ExtractPayload(Func<Stream> payloadZipStreamFactory, string destinationDirectory)
    {
        using Stream payloadZipStream = payloadZipStreamFactory();
        using ZipArchive archive = new(payloadZipStream, ZipArchiveMode.Read);
        // Overwrite is true, although the staging folder is new and empty at this point.
        archive.ExtractToDirectory(destinationDirectory, true);
    }

    /// <summary>
    /// A missing version resource yields "0.0.0"; Trim drops a trailing newline from the file. The
    /// result goes into both the manifest and DisplayVersion.
    /// </summary>
    private static string ReadEmbeddedPayloadVersion()
    {
        using Stream? versionStream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Installer.LauncherPayload.version.txt");
        if (versionStream == null)
        {
            return "0.0.0";
        }

        using StreamReader reader = new(versionStream);
        return reader.ReadToEnd().Trim();
    }

    private static void CopyDirectoryContents(string sourceDir, string destinationDir)
    {
        // Only files are enumerated, so empty subfolders in the payload are not recreated.
        // Example: staging\bin\a.dll becomes relative path bin\a.dll and is copied to the install
        // directory's bin\a.dll.
        foreach (string sourcePath in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(sourceDir, sourcePath);
            string destinationPath = Path.Combine(destinationDir, relativePath);
            // GetDirectoryName returns null only for a root path, which cannot happen for a file
            // under destinationDir, but the guard keeps CreateDirectory from receiving null.
            string? destinationParent = Path.GetDirectoryName(destinationPath);
            if (destinationParent != null)
            {
                Directory.CreateDirectory(destinationParent);
            }
            File.Copy(sourcePath, destinationPath, true);
        }
    }

    private static async Task WriteInstalledManifestAsync(
        string installDirectory,
        string version,
        CancellationToken cancellationToken)
    {
        // Serialized with default options, so names stay as written, e.g.
        // {"schemaVersion":1,"version":"1.2.0","history":[],"activePath":""}.
        var manifest = new
        {
            schemaVersion = 1,
            version,
            history = Array.Empty<object>(),
            activePath = string.Empty,
        };
        string json = JsonSerializer.Serialize(manifest);
        await File.WriteAllTextAsync(
            Path.Combine(installDirectory, "installed-launcher-manifest.json"),
            json,
            cancellationToken);
    }

    private static void CreateStartMenuShortcut(string installDirectory, string startMenuGroupDirectory)
    {
        Directory.CreateDirectory(startMenuGroupDirectory);
        string launcherPath = Path.Combine(installDirectory, LauncherExeName);
        ShellShortcut.Create(
            Path.Combine(startMenuGroupDirectory, DesktopShortcutName),
            launcherPath,
            installDirectory);

        string uninstallerPath = Path.Combine(installDirectory, UninstallerExeName);
        // The uninstall shortcut is only created when the payload contained the uninstaller.
        if (File.Exists(uninstallerPath))
        {
            ShellShortcut.Create(
                Path.Combine(startMenuGroupDirectory, "Uninstall Taskbar Fantasy.lnk"),
                uninstallerPath,
                installDirectory);
        }
    }

    private static void CreateDesktopShortcut(string installDirectory, string desktopDirectory)
    {
        Directory.CreateDirectory(desktopDirectory);
        string launcherPath = Path.Combine(installDirectory, LauncherExeName);
        ShellShortcut.Create(
            Path.Combine(desktopDirectory, DesktopShortcutName),
            launcherPath,
            installDirectory);
    }

    private static void RemoveDesktopShortcut(string desktopDirectory)
    {
        string shortcutPath = Path.Combine(desktopDirectory, DesktopShortcutName);
        if (File.Exists(shortcutPath))
        {
            File.Delete(shortcutPath);
        }
    }

    /// <summary>
    /// Deletes the whole group folder, which covers both the launcher and uninstall shortcuts and
    /// anything else placed in it.
    /// </summary>
    private static void RemoveStartMenuShortcut(string startMenuGroupDirectory)
    {
        if (Directory.Exists(startMenuGroupDirectory))
        {
            Directory.Delete(startMenuGroupDirectory, true);
        }
    }

    private static void WriteUninstallRegistryEntry(string registryKeyPath, string installDirectory, string version)
    {
        using RegistryKey entry = Registry.CurrentUser.CreateSubKey(registryKeyPath);
        string uninstallerPath = Path.Combine(installDirectory, UninstallerExeName);
        entry.SetValue("DisplayName", StartMenuGroupName);
        entry.SetValue("DisplayVersion", version);
        entry.SetValue("Publisher", "Pridarix");
        entry.SetValue("InstallLocation", installDirectory);
        entry.SetValue("UninstallString", uninstallerPath);
        entry.SetValue("DisplayIcon", Path.Combine(installDirectory, LauncherExeName));
        // NoModify and NoRepair set to DWORD 1 tell Windows' installed-programs list to offer only
        // Uninstall for this entry.
        entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
        entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
}

/// <summary>
/// PercentComplete runs from 0 to 100 in the steps RunAsync reports.
/// </summary>
public readonly record struct InstallProgressReport(string StatusText, double PercentComplete);
