using System.Diagnostics;
using System.Security.Cryptography;
using RalmeRio.Models;

namespace RalmeRio.Services;

/// <summary>
/// The macOS side of the launcher's self-update. There is no separate Updater: the bundle's files
/// can be replaced while the launcher runs, so the new files are downloaded, verified and put into
/// the bundle here, the installed manifest is recorded, and the bundle is opened again for the
/// caller to exit into.
/// </summary>
public class MacLauncherUpdateService(
    HttpClient httpClient,
    ILauncherManifestClient manifestClient,
    ILauncherVersionStore versionStore,
    Func<string> apiBaseUrl)
    : LauncherUpdateServiceBase(manifestClient, versionStore, AppPlatform.MacOS, null, apiBaseUrl)
{
    private readonly ILauncherVersionStore versionStore = versionStore;

    /// <summary>
    /// The <c>.app</c> folder holding the running executable (<c>X.app/Contents/MacOS/RalmeRio</c>),
    /// or the executable's own folder when it does not run from a bundle.
    /// </summary>
    public static string ResolveDefaultBundlePath()
    {
        var executableDirectory = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory)!;
        var bundle = Path.GetFullPath(Path.Combine(executableDirectory, "..", ".."));
        return bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? bundle : executableDirectory;
    }

    /// <summary>
    /// A published version or build that differs from the installed manifest is an update.
    /// </summary>
    protected override Task<bool> HasUpdateAsync(
        LauncherManifest remoteManifest, LauncherManifest installedManifest, CancellationToken cancellationToken)
    {
        return Task.FromResult(remoteManifest.Version != installedManifest.Version
                               || remoteManifest.BuildNumber != installedManifest.BuildNumber);
    }

    public override async Task BeginUpdateAsync(IProgress<PatchProgressReport> progress, CancellationToken cancellationToken = default)
    {
        progress.Report(new PatchProgressReport(PatchPhase.CheckingForUpdates, 0, "Checking for updates...", 0, 0));
        var remoteManifest = await ManifestClient.FetchAsync(ApiBaseUrl, Platform, LauncherPlatformSegment, cancellationToken);
        foreach (var remoteFile in remoteManifest.Files)
        {
            if (!ManifestPathValidator.IsSafeRelativePath(remoteFile.Path))
                throw new ManifestException($"Manifest referenced an unsafe path: {remoteFile.Path}");
        }

        // Every file is downloaded and verified before the bundle is touched, so a failed download
        // leaves the running launcher as it was.
        var stagingDirectory = Path.Combine(Path.GetTempPath(), "RalmeRioUpdate", Guid.NewGuid().ToString());
        var bytesTotal = remoteManifest.Files.Sum(f => f.Size);
        long bytesDone = 0;
        foreach (var file in remoteManifest.Files)
        {
            progress.Report(new PatchProgressReport(
                PatchPhase.Downloading,
                bytesDone * 100.0 / Math.Max(bytesTotal, 1),
                "Downloading launcher update...",
                bytesDone,
                bytesTotal));
            var stagedPath = Path.Combine(stagingDirectory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);
            var downloadUrl = remoteManifest.DownloadBaseUrl.TrimEnd('/') + "/" + file.Sha256;
            await using (var responseStream = await httpClient.GetStreamAsync(downloadUrl, cancellationToken))
            await using (var fileStream = File.Create(stagedPath))
            {
                await responseStream.CopyToAsync(fileStream, cancellationToken);
            }

            await using (var stream = File.OpenRead(stagedPath))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ManifestException($"Failed to download and verify {file.Path}.");
            }

            bytesDone += file.Size;
        }

        progress.Report(new PatchProgressReport(PatchPhase.Applying, 0, "Applying launcher update...", bytesDone, bytesTotal));
        var bundlePath = ResolveDefaultBundlePath();
        foreach (var file in remoteManifest.Files)
        {
            var target = Path.Combine(bundlePath, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(Path.Combine(stagingDirectory, file.Path), target, overwrite: true);
            // Downloads carry no mode; the bundle's executables must stay runnable.
            if (file.Path.StartsWith("Contents/MacOS/", StringComparison.Ordinal) && !OperatingSystem.IsWindows())
                File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }

        Directory.Delete(stagingDirectory, recursive: true);
        await versionStore.WriteInstalledManifestAsync(remoteManifest, cancellationToken);

        // A new instance of the bundle; this one returns and the caller exits.
        var startInfo = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
        startInfo.ArgumentList.Add("-n");
        startInfo.ArgumentList.Add(bundlePath);
        Process.Start(startInfo);
        progress.Report(new PatchProgressReport(PatchPhase.Applying, 100, "Restarting launcher...", bytesDone, bytesTotal));
    }
}
