/*
 * Drives the launcher's game jobs end to end through MainViewModel, using a FakeUpdateServer and
 * the launcher's real services. TestLauncher starts one or more launchers on temp folders for each
 * test. Each test then runs commands such as MainActionCommand, CheckForUpdatesCommand,
 * RepairCommand and UninstallCommand, and checks the main button, the detail text, the files on
 * disk and how often the server served each file. To catch a download in flight, a test sets
 * server.BeforeDownload to block on a TaskCompletionSource, looks at the view model, then lets the
 * download continue. The server's Downloads counts are what show that resume, update and repair
 * fetch only missing or changed files.
 */
using System.Text;
using RalmeRio.Models;
using RalmeRio.Services;
using RalmeRio.ViewModels;

namespace RalmeRio.Tests;

/// <summary>The launcher's game jobs, through MainViewModel and the real services.</summary>
public class LauncherGameTests
{
    [Fact]
    public async Task FirstStartOffersInstallWithItsSizeAndTheChosenFolderIsKept()
    {
        FakeUpdateServer server = new();
        TestLauncher launcher = await TestLauncher.StartAsync(server);
        MainViewModel vm = launcher.ViewModel;

        Assert.Equal(MainButtonKind.Install, vm.MainButton);
        // Nothing is installed yet, so the offered size is the sum of every file length in the
        // production release, formatted by ByteFormat.Size.
        Assert.Equal("Needs " + ByteFormat.Size(server.Games["production"].Files.Values.Sum(f => f.Length)), vm.DetailText);
        Assert.Equal("Change install folder", vm.DetailLinkLabel);

        string chosen = TestEnvironment.TempFolder("chosen");
        // UseInstallFolderAsync returns true once the folder is accepted. The install that follows
        // must land under chosen/production/Game, and nothing may appear in the default GameData
        // folder under the launcher folder.
        Assert.True(await vm.UseInstallFolderAsync(chosen));
        await launcher.InstallAsync();

        Assert.Equal(chosen, (await launcher.Settings.ReadAsync()).GameDataDirectory);
        Assert.True(File.Exists(Path.Combine(chosen, "production", "Game", "TaskbarFantasy.exe")));
        Assert.False(Directory.Exists(Path.Combine(launcher.Folder, "GameData", "production")));
    }

    [Fact]
    public async Task AFolderChosenAtADriveRootStaysThatRoot()
    {
        string folder = TestEnvironment.TempFolder("launcher");
        // GetPathRoot yields the drive root, such as "/" on Unix. The settings are written before
        // the launcher starts so that it reads them at startup.
        string root = Path.GetPathRoot(folder)!;
        await new LauncherSettingsStore(folder).WriteAsync(LauncherSettings.Default with { GameDataDirectory = root }, CancellationToken.None);
        TestLauncher launcher = await TestLauncher.StartAsync(new FakeUpdateServer(), folder);

        Assert.Equal(root, launcher.ViewModel.GameFilesFolder);
        // The channel folder and "Game" are appended directly to the root, so the root itself is
        // neither trimmed nor replaced.
        Assert.Equal(Path.Combine(root, "production", "Game"), launcher.Paths.GameDirectory);
    }

    [Fact]
    public async Task InstallShowsItsProgressThenOffersPlay()
    {
        FakeUpdateServer server = new();
        TaskCompletionSource held = new();
        TaskCompletionSource release = new();
        // Only Data/readme.txt is held, so the other files may finish first. held tells the test
        // the download is in flight, and release lets it go on.
        server.BeforeDownload = async (file, _) =>
        {
            if (file == "Data/readme.txt")
            {
                held.TrySetResult();
                await release.Task;
            }
        };
        TestLauncher launcher = await TestLauncher.StartAsync(server);
        MainViewModel vm = launcher.ViewModel;

        // The install is started without awaiting it, so the view model can be inspected
        // mid-download.
        Task install = vm.MainActionCommand.ExecuteAsync(null);
        await held.Task;
        // Progress arrives asynchronously, so this polls. DownloadedBytes > 0 shows bytes were
        // counted before the held file finished.
        Assert.True(await UpdaterTests.EventuallyAsync(() => vm.CanPause && vm.DownloadedBytes > 0));
        Assert.Equal(MainButtonKind.Updating, vm.MainButton);
        // The detail text has the form "12.3 of 45.6 KB", with one decimal on each number.
        Assert.Matches(@"^\d+\.\d of \d+\.\d KB", vm.DetailText);
        release.SetResult();
        await install;

        Assert.Equal(MainButtonKind.Play, vm.MainButton);
        // The label joins version and build number, so version 0.1.0 with build 1 reads
        // "v0.1.0(1)".
        Assert.Equal("v0.1.0(1)", vm.VersionLabel);
        foreach ((string file, byte[] bytes) in server.Games["production"].Files)
        {
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(launcher.Folder, "GameData/production/Game", file)));
        }

        Assert.True(File.Exists(Path.Combine(launcher.Folder, "GameData/production/installed-manifest.json")));
        Assert.False(Directory.Exists(launcher.Paths.StagingDirectory));
    }

    [Fact]
    public async Task APausedDownloadResumesWithoutFetchingWhatItHasAgain()
    {
        FakeUpdateServer server = new();
        TaskCompletionSource held = new();
        // TrySetResult succeeds only the first time. So the first request for readme.txt waits up
        // to 30 seconds or until pausing cancels its token, and the request after resume passes
        // straight through.
        server.BeforeDownload = async (file, token) =>
        {
            if (file == "Data/readme.txt" && held.TrySetResult())
            {
                await Task.Delay(TimeSpan.FromSeconds(30), token);
            }
        };
        TestLauncher launcher = await TestLauncher.StartAsync(server);
        MainViewModel vm = launcher.ViewModel;

        Task install = vm.MainActionCommand.ExecuteAsync(null);
        await held.Task;
        Assert.True(await UpdaterTests.EventuallyAsync(() => vm.CanPause));
        // A second MainAction while downloading pauses. It cancels the held request, and the first
        // install task then completes, in the Paused state.
        await vm.MainActionCommand.ExecuteAsync(null);
        await install;

        Assert.Equal(MainButtonKind.Paused, vm.MainButton);
        Assert.StartsWith("Resume · ", vm.PlayButtonLabel);
        // Files finished before the pause stay in staging, which is what lets the resume skip
        // them.
        Assert.True(File.Exists(Path.Combine(launcher.Paths.StagingDirectory, "Data/levels.dat")));

        await vm.MainActionCommand.ExecuteAsync(null);

        Assert.Equal(MainButtonKind.Play, vm.MainButton);
        // The exe and levels.dat were each fetched once over both runs. readme.txt was fetched
        // twice: once cancelled, once after resume.
        Assert.Equal(1, server.Downloads["TaskbarFantasy.exe"]);
        Assert.Equal(1, server.Downloads["Data/levels.dat"]);
        Assert.Equal(2, server.Downloads["Data/readme.txt"]);
    }

    [Fact]
    public async Task CheckForUpdatesOffersTheNewVersionAndUpdateFetchesOnlyWhatChanged()
    {
        FakeUpdateServer server = new();
        TestLauncher launcher = await TestLauncher.StartAsync(server);
        MainViewModel vm = launcher.ViewModel;
        await launcher.InstallAsync();
        // The served release is changed in place: version 0.2.0, build 2, and new content for
        // levels.dat only, while readme.txt keeps its bytes.
        FakeUpdateServer.Release release = server.Games["production"];
        release.Version = "0.2.0";
        release.BuildNumber = 2;
        release.Files["Data/levels.dat"] = Encoding.UTF8.GetBytes("new levels");

        await vm.CheckForUpdatesCommand.ExecuteAsync(null);

        Assert.Equal(MainButtonKind.Update, vm.MainButton);
        // The offered size covers only the changed levels.dat, not the whole release.
        Assert.Equal("Version 0.2.0 is ready · 1 KB", vm.DetailText);

        await vm.MainActionCommand.ExecuteAsync(null);

        Assert.Equal(MainButtonKind.Play, vm.MainButton);
        Assert.Equal("v0.2.0(2)", vm.VersionLabel);
        Assert.Equal("new levels", File.ReadAllText(launcher.GameFile("Data/levels.dat")));
        // levels.dat counts 2 (install plus update) and readme.txt stays at 1, so unchanged files
        // are not fetched again.
        Assert.Equal(2, server.Downloads["Data/levels.dat"]);
        Assert.Equal(1, server.Downloads["Data/readme.txt"]);
    }

    [Fact]
    public async Task RepairPutsBackADeletedOrDamagedFile()
    {
        FakeUpdateServer server = new();
        TestLauncher launcher = await TestLauncher.StartAsync(server);
        MainViewModel vm = launcher.ViewModel;
        await launcher.InstallAsync();
        // One file is removed and another overwritten, so repair must catch both a missing file
        // and a file whose content no longer matches.
        File.Delete(launcher.GameFile("Data/readme.txt"));
        File.WriteAllText(launcher.GameFile("Data/levels.dat"), "damaged");

        Assert.True(vm.RepairCommand.CanExecute(null));
        await vm.RepairCommand.ExecuteAsync(null);

        Assert.Equal(MainButtonKind.Play, vm.MainButton);
        Assert.Equal("readme", File.ReadAllText(launcher.GameFile("Data/readme.txt")));
        Assert.Equal("levels of 0.1.0", File.ReadAllText(launcher.GameFile("Data/levels.dat")));
        // The untouched exe is still fetched only once; repair downloads just the two bad files.
        Assert.Equal(1, server.Downloads["TaskbarFantasy.exe"]);
    }

    [Fact]
    public async Task PlayStartsTheGameOnceAndTheLauncherComesBackWhenItExits()
    {
        FakeUpdateServer server = new();
        TestLauncher launcher = await TestLauncher.StartAsync(server);
        MainViewModel vm = launcher.ViewModel;
        await launcher.InstallAsync();
        // On Windows the downloaded .exe runs as it is; here it is made executable first.
        File.SetUnixFileMode(launcher.GameFile("TaskbarFantasy.exe"), (UnixFileMode)0b111_101_101);
        int minimized = 0;
        // The view model calls this after a launch, and the counter shows it happened exactly
        // once.
        vm.RequestMinimizeAfterLaunch = () => minimized++;

        await vm.MainActionCommand.ExecuteAsync(null);

        Assert.Equal(MainButtonKind.Playing, vm.MainButton);
        Assert.Equal(1, minimized);
        // Uninstall stays disabled while the game runs.
        Assert.False(vm.UninstallCommand.CanExecute(null));
        // A second play attempt while the game runs is refused with a status message instead of
        // starting the game again.
        await vm.DownloadOrPlayCommand.ExecuteAsync(null);
        Assert.Equal("Game is already running", vm.StatusText);

        // Polls up to 50 times at 200 ms, about ten seconds, refreshing the running state each
        // time until the started game exits.
        for (int i = 0; i < 50 && vm.IsGameRunning; i++)
        {
            await Task.Delay(200);
            await vm.RefreshGameRunningAsync();
        }

        Assert.False(vm.IsGameRunning);
        // SettledAsync waits for the view model's follow-up work after the exit before the button
        // is checked.
        await launcher.SettledAsync();
        Assert.Equal(MainButtonKind.Play, vm.MainButton);
        // A single "played" line shows the game ran exactly once.
        Assert.Equal(["played"], File.ReadAllLines(launcher.GameFile("plays.txt")));
    }

    [Fact]
    public async Task UninstallTakesTwoClicksAndOffersInstallAgain()
    {
        FakeUpdateServer server = new();
        TestLauncher launcher = await TestLauncher.StartAsync(server);
        MainViewModel vm = launcher.ViewModel;
        await launcher.InstallAsync();

        // The first click only arms the confirmation; the game folder is still there after it.
        vm.UninstallCommand.Execute(null);
        Assert.True(vm.UninstallConfirmationArmed);
        Assert.True(Directory.Exists(launcher.Paths.GameDirectory));
        vm.UninstallCommand.Execute(null);

        Assert.False(Directory.Exists(launcher.Paths.GameDirectory));
        Assert.False(File.Exists(launcher.Paths.InstalledManifestPath));
        Assert.Equal(MainButtonKind.Install, vm.MainButton);
        // Once uninstalled, the label shows no build part: "v0.1.0" instead of "v0.1.0(1)".
        Assert.Equal("v0.1.0", vm.VersionLabel);
        Assert.Equal(string.Empty, vm.DetailText);
    }

    [Fact]
    public async Task WithTheServerDownAnInstalledGameStillPlaysAndANewOneAsksToRetry()
    {
        FakeUpdateServer server = new();
        // One launcher installs while the server is up. The server then goes down before that
        // launcher checks again and before a fresh launcher starts on its own empty folder.
        TestLauncher installed = await TestLauncher.StartAsync(server);
        await installed.InstallAsync();
        server.Down = true;

        await installed.ViewModel.CheckForUpdatesCommand.ExecuteAsync(null);
        TestLauncher fresh = await TestLauncher.StartAsync(server);

        Assert.Equal(MainButtonKind.Play, installed.ViewModel.MainButton);
        Assert.Equal("Offline · playing the installed version", installed.ViewModel.DetailText);
        // With nothing installed and no server, the only offer is Retry with the connection error
        // text.
        Assert.Equal(MainButtonKind.Retry, fresh.ViewModel.MainButton);
        Assert.Equal(MainViewModel.ConnectionErrorMessage, fresh.ViewModel.DetailText);

        server.Down = false;
        // With the server back, Retry checks again and reaches the Install offer.
        await fresh.ViewModel.MainActionCommand.ExecuteAsync(null);

        Assert.Equal(MainButtonKind.Install, fresh.ViewModel.MainButton);
    }

    [Fact]
    public async Task ADevelopBuildOpensItsMarketplaceSwitchesChannelsAndAnEmptyChannelSaysSo()
    {
        FakeUpdateServer server = new();
        // The launcher starts as a develop build while nothing is published on the develop
        // channel, so its first check ends in Retry with the channel-unavailable message.
        TestLauncher launcher = await TestLauncher.StartAsync(server, baked: LauncherEnvironment.Develop);
        MainViewModel vm = launcher.ViewModel;

        Assert.Equal("DEVELOP", vm.ChannelBadge);
        Assert.Equal(MainButtonKind.Retry, vm.MainButton);
        Assert.Equal(ChannelUnavailableException.MessageFor("develop"), vm.DetailText);
        vm.OpenNewsCommand.Execute(BetaNotice.Item);
        // Picks the one bullet with a link in the beta notice. For a develop build, opening it
        // records the develop marketplace address.
        vm.OpenBulletLinkCommand.Execute(vm.OpenNewsText!.Blocks.OfType<NewsBulletList>().SelectMany(list => list.Items).Single(bullet => bullet.HasLink));
        Assert.Equal([EnvironmentHosts.MarketplaceDevelop], launcher.OpenedUrls);

        // Publishes a develop release (0.2.0, build 5). Retry then finds it, and the install lands
        // under GameData/develop.
        server.Games["develop"] = FakeUpdateServer.Release.Game("0.2.0", 5);
        await vm.MainActionCommand.ExecuteAsync(null);
        await launcher.InstallAsync();
        Assert.True(File.Exists(Path.Combine(launcher.Folder, "GameData/develop/Game/TaskbarFantasy.exe")));

        // A null result means the switch was accepted. Production has no installed game yet, so
        // Install is offered, and the saved UpdateChannel becomes production.
        Assert.Null(await vm.SwitchChannelAsync(LauncherEnvironment.Production));
        await launcher.SettledAsync();

        Assert.False(vm.HasChannelBadge);
        Assert.Equal(LauncherEnvironment.Production, (await launcher.Settings.ReadAsync()).UpdateChannel);
        Assert.Equal(MainButtonKind.Install, vm.MainButton);
        await launcher.InstallAsync();
        Assert.True(File.Exists(Path.Combine(launcher.Folder, "GameData/production/Game/TaskbarFantasy.exe")));
    }

    [Fact]
    public async Task TheCloseChoiceIsAskedUntilItIsRemembered()
    {
        TestLauncher launcher = await TestLauncher.StartAsync(new FakeUpdateServer());
        MainViewModel vm = launcher.ViewModel;
        int quits = 0;
        int hides = 0;
        vm.RequestQuit = () => quits++;
        vm.RequestHideToTray = () => hides++;

        // With no remembered choice, the first close opens the confirmation instead of quitting.
        await vm.RequestCloseAsync();
        Assert.True(vm.IsCloseConfirmOpen);
        vm.DontAskAgainOnClose = true;
        // Exit with "don't ask again" set quits and stores Exit as the close action. The next
        // close quits at once without asking, so quits reaches 2.
        await vm.ExitLauncherCommand.ExecuteAsync(null);
        await vm.RequestCloseAsync();

        Assert.Equal(2, quits);
        Assert.False(vm.IsCloseConfirmOpen);
        Assert.Equal(CloseActions.Exit, (await launcher.Settings.ReadAsync()).CloseAction);

        // A separate SettingsViewModel over the same settings store. The unsupported startup
        // service makes the start-with-Windows option unavailable.
        SettingsViewModel settings = new(launcher.Settings, new UnsupportedStartupRegistrationService());
        // The settings panel loads the saved choice asynchronously, hence the polling.
        Assert.True(await UpdaterTests.EventuallyAsync(() => settings.SelectedCloseAction?.Id == CloseActions.Exit));
        settings.SelectedCloseAction = settings.CloseActionOptions.Single(option => option.Id == CloseActions.Tray);
        Assert.False(settings.StartWithWindowsSupported);
        // The settings panel saves its choice in the background.
        for (int i = 0; i < 50 && hides == 0; i++)
        {
            // Closes again every 100 ms, up to 50 times, until the saved Tray choice takes effect
            // and a close hides instead of quitting.
            await Task.Delay(100);
            await vm.RequestCloseAsync();
        }


        // The loop stops at the first hide, so exactly one is counted.
        Assert.Equal(1, hides);
    }

    [Fact]
    public async Task NewsTabsBannerAndArticleWithItsThaiCopyAndLinks()
    {
        TestLauncher launcher = await TestLauncher.StartAsync(new FakeUpdateServer());
        MainViewModel vm = launcher.ViewModel;

        // The first tab shows three items; the second tab has none.
        Assert.Equal(3, vm.VisibleNews.Count);
        vm.SelectNewsTabCommand.Execute(vm.NewsTabs[1]);
        Assert.True(vm.HasNoNews);
        vm.SelectNewsTabCommand.Execute(vm.NewsTabs[0]);
        Assert.Equal(3, vm.BannerDots.Count);
        // Three advances over three banners wrap back to the first.
        vm.AdvanceBanner();
        vm.AdvanceBanner();
        vm.AdvanceBanner();
        Assert.Same(vm.NewsItems[0], vm.CurrentBanner);
        Assert.True(vm.BannerDots[0].IsCurrent);

        vm.OpenNewsCommand.Execute(BetaNotice.Item);
        vm.ShowArticleInThaiCommand.Execute(null);

        Assert.True(vm.IsArticleThai);
        // The meta line of the Thai copy is upper-cased invariantly.
        Assert.Equal("ประกาศเบต้า · 2026-10-26".ToUpperInvariant(), vm.OpenNewsMeta);
        NewsBullet link = vm.OpenNewsText!.Blocks.OfType<NewsBulletList>().SelectMany(list => list.Items).Single(bullet => bullet.HasLink);
        vm.OpenBulletLinkCommand.Execute(link);
        vm.OpenNewsLinkCommand.Execute(null);
        // The bullet link opens the production marketplace for this production launcher, then the
        // article's own link opens. Both are recorded in order.
        Assert.Equal([EnvironmentHosts.MarketplaceProduction, "https://discord.gg/INVITE_CODE"], launcher.OpenedUrls);

        vm.ShowArticleInEnglishCommand.Execute(null);
        Assert.Equal("[Beta Notice] Welcome to the Taskbar Fantasy Beta", vm.OpenNewsText!.Title);
        // HandleEscape returns true when it closes an open article.
        Assert.True(vm.HandleEscape());
        Assert.False(vm.IsNewsOpen);
    }

    [Fact]
    public async Task F12SavesThePictureIntoPicturesNamedByTheTime()
    {
        TestLauncher launcher = await TestLauncher.StartAsync(new FakeUpdateServer());
        // HOME is process-wide, so its old value is kept and restored in finally.
        string? home = Environment.GetEnvironmentVariable("HOME");
        string? saved = null;
        launcher.ViewModel.RequestSaveScreenshot = path =>
        {
            saved = path;
            return Task.CompletedTask;
        };
        try
        {
            Environment.SetEnvironmentVariable("HOME", TestEnvironment.TempFolder("home"));
            await launcher.ViewModel.CaptureScreenshotCommand.ExecuteAsync(null);

            // The screenshot goes into Pictures under HOME, and that folder exists afterwards.
            Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Pictures"), Path.GetDirectoryName(saved));
            Assert.True(Directory.Exists(Path.GetDirectoryName(saved)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }

        // The file name is "Taskbar Fantasy" plus the date and time, with dashes in place of
        // colons.
        Assert.Matches(@"^Taskbar Fantasy \d{4}-\d\d-\d\d \d\d-\d\d-\d\d\.png$", Path.GetFileName(saved));
    }

    [Fact]
    public async Task AGameFolderInTheOldLayoutMovesUnderTheChannelAtStart()
    {
        FakeUpdateServer server = new();
        TestLauncher old = await TestLauncher.StartAsync(server);
        await old.InstallAsync();
        string gameData = Path.Combine(old.Folder, "GameData");
        // After a normal install, Game and the installed manifest are moved up out of production
        // and the channel folder is deleted, leaving the older layout directly under GameData.
        Directory.Move(Path.Combine(gameData, "production/Game"), Path.Combine(gameData, "Game"));
        File.Move(Path.Combine(gameData, "production/installed-manifest.json"), Path.Combine(gameData, "installed-manifest.json"));
        Directory.Delete(Path.Combine(gameData, "production"));

        // A second launcher on the same folder moves that layout under the channel folder at
        // startup.
        TestLauncher launcher = await TestLauncher.StartAsync(server, old.Folder);

        Assert.Equal(MainButtonKind.Play, launcher.ViewModel.MainButton);
        Assert.True(File.Exists(Path.Combine(gameData, "production/Game/TaskbarFantasy.exe")));
        Assert.False(Directory.Exists(Path.Combine(gameData, "Game")));
        // The move also records production as the update channel.
        Assert.Equal(LauncherEnvironment.Production, (await launcher.Settings.ReadAsync()).UpdateChannel);
    }
}
