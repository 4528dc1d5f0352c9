/*
 * Tests the rules under the game jobs: PatcherService's update check and apply, manifest path
 * validation, the mapping of server status codes to exceptions, and two view-model rules about
 * channel switching and game exit during a download. The Patcher helper wires a PatcherService
 * straight over a fresh temp InstallPaths and the fake server's HttpClient, fixed to the
 * production channel, so most checks run without a view model. Check runs the detailed update
 * check with the same base URL and "windows" arguments that EnsureUpToDateAsync is given.
 */
using System.Net;
using System.Text;
using RalmeRio.Services;
using RalmeRio.ViewModels;

namespace RalmeRio.Tests;

/// <summary>The rules the launcher's game jobs rest on.</summary>
public class LauncherRuleTests
{
    /// <summary>
    /// A Progress with no handler, so progress reports go nowhere.
    /// </summary>
    private static readonly Progress<PatchProgressReport> NoProgress = new();

    [Fact]
    public async Task TheCheckComparesTheInstalledManifestAndNeverThrows()
    {
        FakeUpdateServer server = new();
        (PatcherService patcher, _) = Patcher(server);
        long releaseSize = server.Games["production"].Files.Values.Sum(bytes => bytes.Length);

        UpdateCheckDetails notInstalled = await Check(patcher);
        await patcher.EnsureUpToDateAsync(FakeUpdateServer.BaseUrl, "windows", "windows", NoProgress, CancellationToken.None);
        UpdateCheckDetails upToDate = await Check(patcher);
        // Adding a 5-byte file makes the offered download exactly 5 bytes, only the new file.
        server.Games["production"].Files["Data/new.dat"] = Encoding.UTF8.GetBytes("12345");
        UpdateCheckDetails updateAvailable = await Check(patcher);
        // A path that climbs out of the game folder makes the whole check fail instead of offering
        // the update.
        server.Games["production"].Files["../outside.dat"] = Encoding.UTF8.GetBytes("x");
        UpdateCheckDetails unsafePath = await Check(patcher);
        // With no releases, the check reports ChannelUnavailable; with the server down, it reports
        // CheckFailed. Every case returns a result and none throws.
        server.Games.Clear();
        UpdateCheckDetails channelUnavailable = await Check(patcher);
        server.Down = true;
        UpdateCheckDetails down = await Check(patcher);

        // NotInstalled carries the release's version 0.1.0, its full size and build 1.
        Assert.Equal(new UpdateCheckDetails(UpdateCheckResult.NotInstalled, "0.1.0", releaseSize, 1), notInstalled);
        Assert.Equal(UpdateCheckResult.UpToDate, upToDate.Result);
        Assert.Equal(0, upToDate.DownloadBytes);
        Assert.Equal((UpdateCheckResult.UpdateAvailable, 5L), (updateAvailable.Result, updateAvailable.DownloadBytes));
        Assert.Equal(UpdateCheckResult.CheckFailed, unsafePath.Result);
        Assert.Equal(UpdateCheckResult.ChannelUnavailable, channelUnavailable.Result);
        Assert.Equal(UpdateCheckResult.CheckFailed, down.Result);
    }

    [Fact]
    public async Task AnApplyThatDidNotFinishIsOfferedAndCompletedByTheNextRun()
    {
        FakeUpdateServer server = new();
        (PatcherService patcher, InstallPaths paths) = Patcher(server);
        await patcher.EnsureUpToDateAsync(FakeUpdateServer.BaseUrl, "windows", "windows", NoProgress, CancellationToken.None);
        // Stopped after the installed manifest was written, before the journal was removed.
        File.WriteAllText(paths.PatchJournalPath, "{}");
        // With the leftover journal plus a deleted file, the check offers an update. The next run
        // restores the file and removes the journal.
        File.Delete(Path.Combine(paths.GameDirectory, "Data/levels.dat"));

        Assert.Equal(UpdateCheckResult.UpdateAvailable, (await Check(patcher)).Result);
        await patcher.EnsureUpToDateAsync(FakeUpdateServer.BaseUrl, "windows", "windows", NoProgress, CancellationToken.None);

        Assert.False(File.Exists(paths.PatchJournalPath));
        Assert.Equal("levels of 0.1.0", File.ReadAllText(Path.Combine(paths.GameDirectory, "Data/levels.dat")));
        Assert.Equal(UpdateCheckResult.UpToDate, (await Check(patcher)).Result);
    }

    [Fact]
    public async Task AFileThatDoesNotMatchItsHashIsNeitherStagedNorInstalled()
    {
        FakeUpdateServer server = new();
        (PatcherService patcher, InstallPaths paths) = Patcher(server);
        server.BeforeDownload = (file, _) =>
        {
            // The manifest is built from the bytes first, then the bytes change under it.
            if (file == "Data/readme.txt")
            {
                // Flipping the first byte after the manifest was built makes the downloaded bytes
                // miss their hash.
                server.Games["production"].Files[file][0] ^= 0xFF;
            }

            return Task.CompletedTask;
        };

        // The mismatch throws ManifestException naming the file. The file is not left in staging,
        // and no installed manifest is written.
        ManifestException failure = await Assert.ThrowsAsync<ManifestException>(() =>
            patcher.EnsureUpToDateAsync(FakeUpdateServer.BaseUrl, "windows", "windows", NoProgress, CancellationToken.None));

        Assert.Contains("Data/readme.txt", failure.Message);
        Assert.False(File.Exists(Path.Combine(paths.StagingDirectory, "Data/readme.txt")));
        Assert.False(File.Exists(paths.InstalledManifestPath));
    }

    [Theory]
    [InlineData("Data/levels.dat", true)]
    [InlineData("TaskbarFantasy.exe", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData(@"\Windows\system.ini", false)]
    [InlineData("C:/Windows/system.ini", false)]
    [InlineData("Data/../../outside.dat", false)]
    [InlineData(@"Data\..\..\outside.dat", false)]
    public void ManifestPathsMustStayInsideTheGameFolder(string path, bool safe)
    {
        // Empty paths, rooted paths with / or \, drive-letter paths and .. escapes with either
        // separator are rejected.
        Assert.Equal(safe, ManifestPathValidator.IsSafeRelativePath(path));
    }

    [Fact]
    public void ANotFoundAnswerMeansNothingIsPublishedOnTheChannel()
    {
        // A 404 maps to ChannelUnavailableException with the channel's message. A 500 becomes a
        // ManifestException whose message contains the code.
        Exception notFound = UpdateServerErrors.FromStatus(new HttpResponseMessage(HttpStatusCode.NotFound), "develop");
        Exception serverError = UpdateServerErrors.FromStatus(new HttpResponseMessage(HttpStatusCode.InternalServerError), "develop");

        Assert.Equal(ChannelUnavailableException.MessageFor("develop"), Assert.IsType<ChannelUnavailableException>(notFound).Message);
        Assert.Contains("500", Assert.IsType<ManifestException>(serverError).Message);
    }

    [Fact]
    public async Task TheChannelDoesNotSwitchUnderAPausedDownload()
    {
        FakeUpdateServer server = new();
        server.Games["develop"] = FakeUpdateServer.Release.Game("0.2.0", 5);
        TaskCompletionSource held = new();
        // Every download is held until its token is cancelled, so pausing leaves the install
        // paused.
        server.BeforeDownload = async (_, token) =>
        {
            held.TrySetResult();
            await Task.Delay(TimeSpan.FromSeconds(30), token);
        };
        TestLauncher launcher = await TestLauncher.StartAsync(server, baked: LauncherEnvironment.Develop);
        MainViewModel vm = launcher.ViewModel;
        Task install = vm.MainActionCommand.ExecuteAsync(null);
        await held.Task;
        Assert.True(await UpdaterTests.EventuallyAsync(() => vm.CanPause));

        // A non-null result means the switch was refused, both while downloading and again after
        // the pause below.
        Assert.NotNull(await vm.SwitchChannelAsync(LauncherEnvironment.Production));
        await vm.MainActionCommand.ExecuteAsync(null);
        await install;
        Assert.NotNull(await vm.SwitchChannelAsync(LauncherEnvironment.Production));

        Assert.Equal(LauncherEnvironment.Develop, launcher.Channel.Name);
        // The channel stays develop, and no UpdateChannel is saved.
        Assert.Null((await launcher.Settings.ReadAsync()).UpdateChannel);
    }

    [Fact]
    public async Task AGameThatExitsDuringADownloadLeavesTheDownloadAsItIs()
    {
        FakeUpdateServer server = new();
        TaskCompletionSource held = new();
        TaskCompletionSource release = new();
        server.BeforeDownload = async (_, _) =>
        {
            held.TrySetResult();
            await release.Task;
        };
        TestLauncher launcher = await TestLauncher.StartAsync(server);
        MainViewModel vm = launcher.ViewModel;
        Task install = vm.MainActionCommand.ExecuteAsync(null);
        await held.Task;

        // Simulates a game that runs and exits while the install is held. Waiting 200 ms gives a
        // wrongful state change time to show.
        vm.SetGameRunning(true);
        vm.NotifyGameExited();
        await Task.Delay(200);

        Assert.Equal(MainButtonKind.Updating, vm.MainButton);
        release.SetResult();
        await install;
        Assert.Equal(MainButtonKind.Play, vm.MainButton);
    }

    private static (PatcherService, InstallPaths) Patcher(FakeUpdateServer server)
    {
        InstallPaths paths = new(TestEnvironment.TempFolder("channel"));
        HttpClient http = server.Client();
        // The ManifestClient's channel function always returns production.
        return (new PatcherService(http, new ManifestClient(http, () => LauncherEnvironment.Production), new VersionStore(paths), paths), paths);
    }

    private static Task<UpdateCheckDetails> Check(PatcherService patcher) =>
        patcher.CheckForUpdateWithDetailsAsync(FakeUpdateServer.BaseUrl, "windows", "windows");
}
