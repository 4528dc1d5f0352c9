using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeRio.Models;

namespace RalmeRio.Services;

/// <summary>
/// Checks and applies updates to the launcher's own files.
/// </summary>
public class LauncherUpdateService : LauncherUpdateServiceBase, ILauncherUpdateService
{
    private HttpClient httpClient;
    private string launcherDirectory;

    /// <summary>
    /// Writes what the updater tried and why to <c>launcher-update.log</c>.
    /// </summary>
    private readonly LauncherUpdateLog log;

    /// <summary>
    /// The most recently applied updater attempt. A build whose
    /// fingerprint is stored here but whose files still differ afterwards makes
    /// the launcher stop offering that exact update for that exact build.
    /// </summary>
    private readonly LauncherUpdateAttemptStore attempts;

    /// <summary>
    /// How many manifest files are verified and fetched at the same
    /// time.
    /// </summary>
    internal const int MaxParallelDownloads = 6;

    /// <param name="apiBaseUrl">
    /// Read for every request, not once, so a change of API origin during the
    /// session is picked up.
    /// </param>
    public LauncherUpdateService(HttpClient httpClient, ILauncherManifestClient manifestClient,
                                 ILauncherVersionStore versionStore, Func<string> apiBaseUrl)
        : this(httpClient, manifestClient, versionStore, AppContext.BaseDirectory, apiBaseUrl) { }

    /// <summary>
    /// A fixed URL that never moves between attempts, for callers that
    /// have no reason to re-read one.
    /// </summary>
    public LauncherUpdateService(HttpClient httpClient, ILauncherManifestClient manifestClient,
                                 ILauncherVersionStore versionStore, string launcherDirectory,
                                 string apiBaseUrl)
        : this(httpClient, manifestClient, versionStore, launcherDirectory, () => apiBaseUrl) { }

    private string StagingDirectory => Path.Combine(launcherDirectory, "Staging");

    /// <summary>
    /// Launches the Updater process. Replaceable so a test can inspect the
    /// arguments without starting anything.
    /// </summary>
    internal Func<ProcessStartInfo, Process?> StartUpdater { get; init; } = Process.Start;

    /// <summary>
    /// Verifies every manifest file against the files on disk; an update exists
    /// when any of them is missing or differs.
    /// </summary>
    protected override async Task<bool> HasUpdateAsync(LauncherManifest remoteManifest,
                                                       LauncherManifest installedManifest,
                                                       CancellationToken cancellationToken)
    {
        var differences = await FindDifferencesAsync(remoteManifest, cancellationToken);
        return differences.Count > 0;
    }

    /// <summary>
    /// Like <see cref="HasUpdateAsync"/>, but logs WHICH files differ and why.
    /// A build whose attempt record matches the files still differing on disk is
    /// treated as already tried: <see cref="LauncherUpdateCheckResult.UpdateNotApplied"/>
    /// is returned instead of another update, so the launcher starts on the copy
    /// it has.
    /// </summary>
    protected override async Task<LauncherUpdateCheckOutcome> DecideAsync(
        LauncherManifest remoteManifest, LauncherManifest installedManifest,
        CancellationToken cancellationToken)
    {
        var differences = await FindDifferencesAsync(remoteManifest, cancellationToken);
        var attempt = attempts.Read();
        if (differences.Count == 0)
        {
            if (attempt is not null)
            {
                // A recorded attempt with no remaining differences means the update took effect,
                // so the record is removed and the loop guard cannot fire on a later build.
                log.Write($"update applied: version {attempt.Version} build {attempt.BuildNumber?.ToString() ?? "-"}, every file matches the published build");
                attempts.Delete();
            }

            return LauncherUpdateCheckOutcome.UpToDate;
        }

        var fingerprint = Fingerprint(differences);
        log.Write($"update check: remote version {remoteManifest.Version} build {remoteManifest.BuildNumber?.ToString() ?? "-"}, "
            + $"{differences.Count} of {remoteManifest.Files.Count} files differ: {Describe(differences)}");
        // A new fingerprint means a different set of files or hashes than the recorded attempt, so
        // the update is offered again even if an earlier one failed.
        if (attempt is null || attempt.Fingerprint != fingerprint)
            return new LauncherUpdateCheckOutcome(
                LauncherUpdateCheckResult.UpdateAvailable,
                remoteManifest.Version,
                remoteManifest.BuildNumber);

        // Result is null when the Updater never wrote back, which falls to the last arm.
        var attemptResult = attempt.Result switch
        {
            "failed" => $"The updater could not replace the files: {attempt.Error}",
            "ok" => $"The updater finished, but {differences.Count} files still differ from the published build",
            _ => "The updater did not report back",
        };
        log.Write($"LOOP GUARD: this update was already tried at {attempt.StartedUtc:O} and the same files still differ "
            + $"({attemptResult}). Not offering it again until the player asks or a newer build is published");
        return new LauncherUpdateCheckOutcome(
            LauncherUpdateCheckResult.UpdateNotApplied,
            remoteManifest.Version,
            remoteManifest.BuildNumber,
            $"The last launcher update did not apply. {attemptResult}. You can keep using the launcher as it is. "
            + "Details are in " + LauncherUpdateLog.FileName + " in the launcher folder.");
    }

    /// <summary>
    /// For when the player deliberately wants to try again, after a
    /// "Not Applied" result: clears the record so the next check is free to
    /// start the updater again.
    /// </summary>
    public void ForgetFailedAttempt()
    {
        attempts.Delete();
        log.Write("the player asked to try the pending update again");
    }

    private async Task<List<FileDifference>> FindDifferencesAsync(
        LauncherManifest remoteManifest, CancellationToken cancellationToken)
    {
        var localHashes = await HashLocalFilesAsync(launcherDirectory, cancellationToken);
        var differences = new List<FileDifference>();
        foreach (var remoteFile in remoteManifest.Files)
        {
            // A missing local file leaves localHash null, which is recorded as a missing file
            // rather than a differing one.
            if (localHashes.TryGetValue(remoteFile.Path, out var localHash)
                && string.Equals(localHash, remoteFile.Sha256, StringComparison.OrdinalIgnoreCase))
                continue;
            differences.Add(new FileDifference(remoteFile.Path, localHash, remoteFile.Sha256));
        }
        return differences;
    }

    /// <summary>
    /// Stable across launches of the same remote build, so staging the same
    /// update again does not look like a different attempt.
    /// </summary>
    internal static string Fingerprint(IEnumerable<FileDifference> differences)
    {
        // Paths are sorted ordinally and remote hashes lowercased, so manifest order and hash
        // casing never change the fingerprint. Only remote hashes are included, so the same build
        // yields the same value whatever the local files hold.
        var text = string.Join(';', differences
            .OrderBy(d => d.Path, StringComparer.Ordinal)
            .Select(d => d.Path + ":" + d.RemoteSha256.ToLowerInvariant()));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    private static string Describe(IReadOnlyList<FileDifference> differences)
    {
        var shown = string.Join(", ", differences
            .Take(20)
            .Select(d => $"{d.Path} (local {Prefix(d.LocalSha256)}, published {Prefix(d.RemoteSha256)})"));
        // At most 20 files are listed, followed by a count of the rest; 25 differences read as 20
        // entries then "and 5 more".
        return differences.Count <= 20 ? shown : $"{shown}, and {differences.Count - 20} more";
    }

    /// <summary>
    /// Shows the first 8 hex characters, or the whole hash if shorter; a null hash means the file
    /// is absent locally.
    /// </summary>
    private static string Prefix(string? hash) => hash is null ? "missing" : hash[..Math.Min(8, hash.Length)];

    /// <summary>
    /// Files that belong to the launcher's own bookkeeping, staging or game data
    /// rather than to the build the manifest describes, so they are never hashed.
    /// </summary>
    internal static bool IsLocalState(string relativePath) =>
        relativePath.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, LauncherVersionStore.FileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, LauncherSettingsStore.LauncherSettingsFileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, FileHashCache.FileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, LauncherUpdateLog.FileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath, LauncherUpdateAttempt.FileName, StringComparison.OrdinalIgnoreCase)
        || relativePath.StartsWith("Staging/", StringComparison.OrdinalIgnoreCase)
        || relativePath.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase);

    private static async Task<Dictionary<string, string>> HashLocalFilesAsync(
        string rootDirectory, CancellationToken cancellationToken)
    {
        // Case-insensitive, so a file that changed case on NTFS (allowed) does not
        // look like a new file to add.
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(rootDirectory))
            return hashes;

        var cache = new FileHashCache(Path.Combine(rootDirectory, FileHashCache.FileName));
        var cached = cache.Load();
        var current = new Dictionary<string, FileHashCache.Entry>(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        // Taken before the walk so a file saved while it runs is never stored as
        // verified. See FileHashCache.IsSafeToStore.
        var startedAtUtc = DateTime.UtcNow;

        foreach (var file in Directory.EnumerateFiles(rootDirectory, "*", SearchOption.AllDirectories))
        {
            // Separators are normalised to '/' so keys match manifest paths and the "Staging/" and
            // "GameData/" prefixes in IsLocalState.
            var relativePath = Path.GetRelativePath(rootDirectory, file).Replace('\\', '/');
            if (IsLocalState(relativePath))
                continue;

            var info = new FileInfo(file);
            var size = info.Length;
            var mtimeTicks = info.LastWriteTimeUtc.Ticks;

            string sha256;
            // A cached hash is reused only when size and last write time both still match;
            // anything else is hashed from disk.
            if (cached.TryGetValue(relativePath, out var entry) && FileHashCache.Matches(entry, size, mtimeTicks))
            {
                sha256 = entry.Sha256;
            }
            else
            {
                sha256 = await ComputeSha256Async(file, cancellationToken);
                changed = true;
            }

            hashes[relativePath] = sha256;
            // Files written after the walk began still get hashed for this check but are left out
            // of the cache, so the next walk hashes them again.
            if (FileHashCache.IsSafeToStore(mtimeTicks, startedAtUtc))
                current[relativePath] = new FileHashCache.Entry(size, mtimeTicks, sha256);
        }

        // A differing count also rewrites the file once after files disappear.
        if (changed || current.Count != cached.Count)
            cache.Save(current);

        return hashes;
    }

    public override async Task BeginUpdateAsync(IProgress<PatchProgressReport> progress, CancellationToken cancellationToken)
    {
        progress.Report(new PatchProgressReport(PatchPhase.CheckingForUpdates, 0, "Checking for updates...", 0, 0));

        var remoteManifest = await ManifestClient.FetchAsync(ApiBaseUrl, Platform, LauncherPlatformSegment, cancellationToken);
        log.Write($"update started: version {remoteManifest.Version} build {remoteManifest.BuildNumber?.ToString() ?? "-"}, {remoteManifest.Files.Count} files");

        // Leftovers from an earlier run are cleared so the Updater only ever sees files from this
        // build.
        if (Directory.Exists(StagingDirectory))
            Directory.Delete(StagingDirectory, true);
        Directory.CreateDirectory(StagingDirectory);

        // Validate as a whole before downloading anything.
        foreach (var remoteFile in remoteManifest.Files)
        {
            // Every path is checked before any download starts, so one bad entry aborts the update
            // with nothing new in staging.
            if (!ManifestPathValidator.IsSafeRelativePath(remoteFile.Path))
                throw new ManifestException($"Manifest referenced an unsafe path: {remoteFile.Path}");
        }

        // Computed before downloading so it describes the build being applied,
        // not whatever is on disk afterwards: a retried update must still
        // recognise the same attempt.
        var differences = await FindDifferencesAsync(remoteManifest, cancellationToken);

        // Any file that fails verification throws here, before the payload or attempt record is
        // written, so the Updater is never started on a partial staging folder.
        await DownloadAllAsync(remoteManifest, progress, cancellationToken);
        log.Write("download complete, every file verified");

        progress.Report(new PatchProgressReport(PatchPhase.Applying, 0, "Applying launcher update...", 0, 0));

        // Tells the updater which staged files to move into place.
        var payload = new StagedFileListPayload(remoteManifest.Version, remoteManifest.Files.Select(f => f.Path).ToArray(), remoteManifest.BuildNumber);
        await File.WriteAllTextAsync(Path.Combine(StagingDirectory, "staged-files.json"), JsonSerializer.Serialize(payload), cancellationToken);

        // Prefer the Updater that was just downloaded and hash-verified in staging
        // over the currently installed one, so this run picks up any fix to the
        // Updater itself. It runs as a copy from a temporary directory so the
        // files being replaced are not locked by it.
        var stagedUpdater = Path.Combine(StagingDirectory, "Updater.exe");
        // The staged copy is used only when the manifest lists Updater.exe; a stray file with that
        // name in staging is otherwise ignored.
        var runStagedUpdater = File.Exists(stagedUpdater)
            && remoteManifest.Files.Any(f => string.Equals(f.Path, "Updater.exe", StringComparison.OrdinalIgnoreCase));
        var sourceUpdater = runStagedUpdater ? stagedUpdater : Path.Combine(launcherDirectory, "Updater.exe");
        // A fresh GUID folder per run keeps two runs from sharing or overwriting each other's
        // Updater copy.
        var transientDirectory = Path.Combine(Path.GetTempPath(), "RalmeRioUpdate", Guid.NewGuid().ToString());
        Directory.CreateDirectory(transientDirectory);
        var updaterPath = Path.Combine(transientDirectory, "Updater.exe");
        File.Copy(sourceUpdater, updaterPath, overwrite: true);

        var launcherPid = Environment.ProcessId;
        var startInfo = new ProcessStartInfo(updaterPath) { UseShellExecute = false };
        startInfo.ArgumentList.Add("--pid");
        startInfo.ArgumentList.Add(launcherPid.ToString());
        startInfo.ArgumentList.Add("--staging");
        // The Updater receives this process id, the staging folder and the target folder; the
        // launcher must exit for the staged files to be moved into place.
        startInfo.ArgumentList.Add(StagingDirectory);
        startInfo.ArgumentList.Add("--target");
        startInfo.ArgumentList.Add(launcherDirectory);

        // The files are about to be replaced; any recorded hash would describe
        // the old build.
        FileHashCache.Delete(Path.Combine(launcherDirectory, FileHashCache.FileName));

        // Recorded immediately before the Updater is started, so an attempt that
        // wrote nothing back at least names which build and how many files were
        // involved.
        attempts.Write(new LauncherUpdateAttempt(
            Fingerprint(differences),
            remoteManifest.Version,
            remoteManifest.BuildNumber,
            DateTime.UtcNow,
            Result: null,
            Error: null));
        log.Write($"starting the Updater ({(runStagedUpdater ? "from this build" : "installed copy")}) for launcher process {launcherPid}; "
            + $"{differences.Count} files differ: {Describe(differences)}");
        try
        {
            StartUpdater(startInfo);
        }
        catch (Exception ex)
        {
            // The attempt record is removed so a start failure does not trip the loop guard on the
            // next check; the exception still propagates to the caller.
            log.Write("could not start the Updater: " + ex.Message);
            attempts.Delete();
            throw;
        }

        progress.Report(new PatchProgressReport(PatchPhase.Applying, 100, "Restarting launcher...", 0, 0));
    }

    /// <summary>
    /// Downloads and verifies every manifest file into staging, up to
    /// <see cref="MaxParallelDownloads"/> at a time.
    /// </summary>
    internal async Task DownloadAllAsync(
        LauncherManifest remoteManifest,
        IProgress<PatchProgressReport> progress,
        CancellationToken cancellationToken)
    {
        var fileCount = remoteManifest.Files.Count;
        // Progress by bytes uses manifest sizes, not bytes actually received, so it advances only
        // when a whole file is verified.
        var bytesTotal = remoteManifest.Files.Sum(f => f.Size);
        int filesDone = 0;
        long bytesDone = 0;
        var gate = new object();

        void ReportProgress()
        {
            progress.Report(new PatchProgressReport(
                PatchPhase.Downloading,
                filesDone * 100.0 / Math.Max(fileCount, 1),
                $"Downloading launcher update ({filesDone}/{fileCount})...",
                bytesDone,
                bytesTotal));
        }

        // The lock is taken even for the first report so every report goes through the same gate
        // as the parallel workers.
        lock (gate) ReportProgress();

        await Parallel.ForEachAsync(
            remoteManifest.Files,
            new ParallelOptions { MaxDegreeOfParallelism = MaxParallelDownloads, CancellationToken = cancellationToken },
            async (file, token) =>
            {
                await DownloadAndVerifyAsync(remoteManifest.DownloadBaseUrl, file, token);
                // filesDone and bytesDone are shared by up to six workers; updating and reporting
                // under one lock keeps each report consistent.
                lock (gate)
                {
                    filesDone++;
                    bytesDone += file.Size;
                    ReportProgress();
                }
            });
    }

    /// <summary>
    /// Downloads one file and accepts it only after its SHA256 matches the
    /// manifest, retrying up to three attempts before failing hard.
    /// </summary>
    private async Task DownloadAndVerifyAsync(string downloadBaseUrl, ManifestFile file, CancellationToken cancellationToken)
    {
        var stagedPath = Path.Combine(StagingDirectory, file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);

        // A hash mismatch also loops to the next attempt; only HttpRequestException is retried
        // silently, and on the third attempt it escapes instead of the ManifestException below.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // Files are fetched by content hash, so the URL is the base URL plus the expected
                // SHA256, with no trailing slash doubled.
                var downloadUrl = downloadBaseUrl.TrimEnd('/') + "/" + file.Sha256;
                await using (var responseStream = await httpClient.GetStreamAsync(downloadUrl, cancellationToken))
                await using (var fileStream = File.Create(stagedPath))
                {
                    await responseStream.CopyToAsync(fileStream, cancellationToken);
                }

                if (string.Equals(await ComputeSha256Async(stagedPath, cancellationToken), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            catch (HttpRequestException) when (attempt < 3)
            {
                // Retry.
            }
        }

        throw new ManifestException($"Failed to download and verify {file.Path} after 3 attempts.");
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        // Hashes are lowercase hex; comparisons elsewhere still ignore case because manifest
        // hashes may use either case.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// One file whose on-disk bytes do not match the manifest, and what they
    /// hash to. <see cref="LocalSha256"/> is null when the file is missing
    /// rather than different.
    /// </summary>
    internal sealed record FileDifference(string Path, string? LocalSha256, string RemoteSha256);

    /// <summary>
    /// Property names are fixed by JsonPropertyName because the Updater reads this file;
    /// build_number is omitted entirely when the manifest has none.
    /// </summary>
    private sealed record StagedFileListPayload(string Version, IReadOnlyList<string> RelativePaths, int? BuildNumber)
    {
        [JsonPropertyName("version")]
        public string Version { get; init; } = Version;

        [JsonPropertyName("files")]
        public IReadOnlyList<string> RelativePaths { get; init; } = RelativePaths;

        [JsonPropertyName("build_number")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? BuildNumber { get; init; } = BuildNumber;
    }

    public LauncherUpdateService(
        HttpClient httpClient,
        ILauncherManifestClient manifestClient,
        ILauncherVersionStore versionStore,
        string launcherDirectory,
        Func<string> apiBaseUrl,
        Func<string?>? accessTokenProvider = null,
        IDisposable? httpClientDisposable = null)
        : base(manifestClient, versionStore, AppPlatform.Windows, null, apiBaseUrl, accessTokenProvider, httpClientDisposable)
    {
        this.httpClient = httpClient;

        this.launcherDirectory = launcherDirectory;
        // Log and attempt record live in the launcher folder; their file names are listed in
        // IsLocalState so they never count as differences.
        log = new LauncherUpdateLog(this.launcherDirectory);
        attempts = new LauncherUpdateAttemptStore(this.launcherDirectory);
    }
}
