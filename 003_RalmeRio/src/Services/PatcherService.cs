using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using RalmeRio.Models;

namespace RalmeRio.Services;

/// <summary>
///     Keeps the channel's game folder in step with the published game manifest. Files are
///     fetched by hash into <c>Staging</c> and verified there, then moved into <c>Game</c> under
///     <c>patch.journal</c>, so an apply that stops part way is finished by the next run instead of
///     being taken for a good install.
/// </summary>
public class PatcherService(
    HttpClient httpClient,
    IManifestClient manifestClient,
    IVersionStore versionStore,
    IInstallPaths installPaths) : IPatcherService
{
    /// <summary>Download progress is reported at most this often, so the UI thread is not flooded.</summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

    public async Task<UpdateCheckResult> CheckForUpdateAsync(
        string apiBaseUrl, string platform, string launcherPlatform, CancellationToken cancellationToken = default)
    {
        return (await CheckForUpdateWithDetailsAsync(apiBaseUrl, platform, launcherPlatform, cancellationToken)).Result;
    }

    /// <summary>
    ///     Compares the published manifest with the installed one; reads no game file and downloads
    ///     nothing. Never throws: a failure is a result.
    /// </summary>
    public async Task<UpdateCheckDetails> CheckForUpdateWithDetailsAsync(
        string apiBaseUrl, string platform, string launcherPlatform, CancellationToken cancellationToken = default)
    {
        try
        {
            GameManifest? installed = await versionStore.ReadInstalledManifestAsync(cancellationToken);
            GameManifest remote = await FetchManifestAsync(apiBaseUrl, platform, launcherPlatform, installed, cancellationToken);

            // Nothing installed: every published file is to be downloaded.
            if (installed is null)
            {
                return new UpdateCheckDetails(
                    UpdateCheckResult.NotInstalled, remote.Version, remote.Files.Sum(file => file.Size), remote.BuildNumber);
            }

            var installedFiles = installed.Files.Select(Key).ToHashSet();
            var remoteFiles = remote.Files.Select(Key).ToHashSet();
            var changed = remote.Files.Where(file => !installedFiles.Contains(Key(file))).ToList();

            // A journal left behind means an earlier apply did not finish, whatever the manifests say.
            bool differs = !remoteFiles.SetEquals(installedFiles) || File.Exists(installPaths.PatchJournalPath);
            return new UpdateCheckDetails(
                differs ? UpdateCheckResult.UpdateAvailable : UpdateCheckResult.UpToDate,
                remote.Version,
                changed.Sum(file => file.Size),
                remote.BuildNumber);
        }
        catch (ChannelUnavailableException)
        {
            return new UpdateCheckDetails(UpdateCheckResult.ChannelUnavailable);
        }
        catch (Exception)
        {
            return new UpdateCheckDetails(UpdateCheckResult.CheckFailed);
        }
    }

    /// <summary>
    ///     Installs, updates or repairs: every published file that is missing from <c>Game</c> or
    ///     differs from its hash is fetched, and only those. Cancelling (the launcher's pause) ends
    ///     the run with <see cref="OperationCanceledException" /> and keeps every file already
    ///     fetched and verified in <c>Staging</c>, so a resume does not fetch it again.
    /// </summary>
    public async Task EnsureUpToDateAsync(
        string apiBaseUrl,
        string platform,
        string launcherPlatform,
        IProgress<PatchProgressReport> progress,
        CancellationToken cancellationToken)
    {
        progress.Report(new PatchProgressReport(PatchPhase.CheckingForUpdates, 0, "Checking for updates...", 0, 0));
        GameManifest? installed = await versionStore.ReadInstalledManifestAsync(cancellationToken);
        GameManifest remote = await FetchManifestAsync(apiBaseUrl, platform, launcherPlatform, installed, cancellationToken);

        string gameDirectory = installPaths.GameDirectory;
        string stagingDirectory = installPaths.StagingDirectory;
        var pending = new List<ManifestFile>();
        foreach (ManifestFile file in remote.Files)
        {
            // A file already right in Game is kept, so a repair fetches only what is broken.
            if (!await HasHashAsync(Path.Combine(gameDirectory, file.Path), file.Sha256, cancellationToken))
            {
                pending.Add(file);
            }
        }

        long bytesTotal = pending.Sum(file => file.Size);
        long bytesDone = 0;
        var sinceReport = Stopwatch.StartNew();

        void ReportDownload(long bytes)
        {
            progress.Report(new PatchProgressReport(
                PatchPhase.Downloading,
                bytesTotal > 0 ? bytes * 100.0 / bytesTotal : 100,
                "Downloading game files...",
                bytes,
                bytesTotal));
            sinceReport.Restart();
        }

        if (pending.Count > 0)
        {
            ReportDownload(0);
        }

        foreach (ManifestFile file in pending)
        {
            string stagedPath = Path.Combine(stagingDirectory, file.Path);
            // Fetched and verified by an earlier, paused run.
            if (!await HasHashAsync(stagedPath, file.Sha256, cancellationToken))
            {
                await DownloadAsync(remote.DownloadBaseUrl, file, stagedPath, received =>
                {
                    if (sinceReport.Elapsed >= ProgressInterval)
                    {
                        ReportDownload(bytesDone + received);
                    }
                }, cancellationToken);
            }

            bytesDone += file.Size;
            ReportDownload(bytesDone);
        }

        // Installed files and the manifest already agree: nothing to apply.
        if (pending.Count == 0 && installed is not null && !File.Exists(installPaths.PatchJournalPath)
            && remote.Files.Select(Key).ToHashSet().SetEquals(installed.Files.Select(Key)))
        {
            progress.Report(new PatchProgressReport(PatchPhase.UpToDate, 100, "Ready to play", 0, 0));
            return;
        }

        progress.Report(new PatchProgressReport(PatchPhase.Verifying, 100, "Verifying files...", bytesDone, bytesTotal));
        progress.Report(new PatchProgressReport(PatchPhase.Applying, 100, "Applying update...", bytesDone, bytesTotal));

        // From here on the run is not cancelled: a half-applied Game is what the journal is for,
        // and stopping on purpose would only make one.
        await File.WriteAllTextAsync(
            installPaths.PatchJournalPath,
            JsonSerializer.Serialize(new { version = remote.Version, files = pending.Select(file => file.Path) }),
            CancellationToken.None);
        foreach (ManifestFile file in pending)
        {
            string target = Path.Combine(gameDirectory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(Path.Combine(stagingDirectory, file.Path), target, overwrite: true);
        }

        await versionStore.WriteInstalledManifestAsync(remote, CancellationToken.None);
        File.Delete(installPaths.PatchJournalPath);
        if (Directory.Exists(stagingDirectory))
        {
            Directory.Delete(stagingDirectory, recursive: true);
        }

        progress.Report(new PatchProgressReport(PatchPhase.UpToDate, 100, "Ready to play", bytesDone, bytesTotal));
    }

    private async Task<GameManifest> FetchManifestAsync(
        string apiBaseUrl, string platform, string launcherPlatform, GameManifest? installed,
        CancellationToken cancellationToken)
    {
        GameManifest manifest = await manifestClient.FetchAsync(
            apiBaseUrl, platform, launcherPlatform, installed?.Version ?? string.Empty, cancellationToken);

        // Checked as a whole before anything is written, so one bad entry writes nothing.
        foreach (ManifestFile file in manifest.Files)
        {
            if (!ManifestPathValidator.IsSafeRelativePath(file.Path))
            {
                throw new ManifestException($"Manifest referenced an unsafe path: {file.Path}");
            }
        }

        return manifest;
    }

    /// <summary>
    ///     Downloads into a side file and keeps it only once its hash matches, so Staging never holds
    ///     a file that is not verified.
    /// </summary>
    private async Task DownloadAsync(
        string downloadBaseUrl, ManifestFile file, string stagedPath, Action<long> reportReceived,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);
        string partialPath = stagedPath + ".partial";
        string url = downloadBaseUrl.TrimEnd('/') + "/" + file.Sha256;
        using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using FileStream output = File.Create(partialPath);
            byte[] buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                reportReceived(received);
            }
        }

        if (!await HasHashAsync(partialPath, file.Sha256, cancellationToken))
        {
            File.Delete(partialPath);
            throw new ManifestException($"{file.Path} did not match the published build after download.");
        }

        File.Move(partialPath, stagedPath, overwrite: true);
    }

    private static async Task<bool> HasHashAsync(string path, string sha256, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return string.Equals(Convert.ToHexString(hash), sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A file's identity for comparing manifests: its path and its hash.</summary>
    private static (string Path, string Sha256) Key(ManifestFile file) =>
        (file.Path.Replace('\\', '/'), file.Sha256.ToLowerInvariant());
}
