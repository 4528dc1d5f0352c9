/*
 * Joins the launcher's services into a MainViewModel the way the app does, around a launcher
 * folder of the test's own and an HttpClient from the fake update server, so tests drive the
 * launcher through its view model. StartAsync loads the channel first because the install paths,
 * the game manifest client and the view model all take it. The self-update's Updater starts are
 * recorded in StartedUpdaters and opened links in OpenedUrls instead of running. StartAsync
 * returns only after the first check settles, which InstallAsync and the tests rely on.
 */
using System.Diagnostics;
using RalmeRio.Services;
using RalmeRio.Services.Analytics;
using RalmeRio.ViewModels;

namespace RalmeRio.Tests;

/// <summary>
/// The launcher's services joined as App joins them, around a launcher folder of the test's own and
/// the in-test update server.
/// </summary>
internal sealed class TestLauncher
{
    private TestLauncher(
        string folder, FakeUpdateServer server, ChannelSelection channel, InstallPaths paths, MainViewModel viewModel,
        List<ProcessStartInfo> startedUpdaters)
    {
        StartedUpdaters = startedUpdaters;
        Folder = folder;
        Server = server;
        Channel = channel;
        Paths = paths;
        ViewModel = viewModel;
    }

    public string Folder { get; }

    public FakeUpdateServer Server { get; }

    public ChannelSelection Channel { get; }

    public InstallPaths Paths { get; }

    public MainViewModel ViewModel { get; }

    public List<string> OpenedUrls { get; } = [];

    /// <summary>What the launcher's self-update asked to start, in place of the Updater itself.</summary>
    public List<ProcessStartInfo> StartedUpdaters { get; }

    /// <summary>
    /// Each read builds a new settings store over Folder, so a test sees the settings file as it is
    /// on disk.
    /// </summary>
    public ILauncherSettingsStore Settings => new LauncherSettingsStore(Folder);

    /// <summary>Starts the launcher and waits for its first check to settle.</summary>
    public static async Task<TestLauncher> StartAsync(
        FakeUpdateServer server, string? folder = null, string baked = LauncherEnvironment.Production, IAnalytics? analytics = null)
    {
        // With no folder given, each launcher gets a new empty one; passing an earlier launcher's
        // Folder starts a launcher again over the same files.
        folder ??= TestEnvironment.TempFolder("launcher");
        string gameDataRoot = Path.Combine(folder, "GameData");
        ILauncherSettingsStore settingsStore = new LauncherSettingsStore(folder);
        ChannelSelection channel = await ChannelSelection.LoadAsync(
            gameDataRoot, settingsStore, null, baked, GameProcessGuard.IsGameRunning, CancellationToken.None);
        // The location pairs the default GameData root under the folder with any game data
        // directory named in the settings file of that folder.
        GameDataLocation location = new(gameDataRoot, (await settingsStore.ReadAsync()).GameDataDirectory);
        HttpClient http = server.Client();
        InstallPaths paths = new(location, channel);
        VersionStore versionStore = new(paths);
        analytics ??= NullAnalytics.Instance;
        List<ProcessStartInfo> startedUpdaters = [];
        LauncherUpdateService launcherUpdates = new(
            http,
            new LauncherManifestClient(http, () => LauncherEnvironment.Own(null, baked)),
            new LauncherVersionStore(folder, Path.Combine(folder, LauncherVersionStore.FileName)),
            folder,
            FakeUpdateServer.BaseUrl)
        {
            // Returning null after recording the start info means no Updater process is started
            // during a test.
            StartUpdater = startInfo =>
            {
                startedUpdaters.Add(startInfo);
                return null;
            },
        };
        MainViewModel viewModel = new(
            new AnalyticsPatcherService(
                new PatcherService(http, new ManifestClient(http, () => channel.Name), versionStore, paths), versionStore, analytics),
            new AnalyticsGameLauncher(new GameLauncher(paths), analytics),
            paths,
            new InstallManager(paths),
            launcherUpdates,
            settingsStore,
            versionStore,
            channel: channel,
            gameDataLocation: location);
        viewModel.InstallFolder = folder;
        TestLauncher launcher = new(folder, server, channel, paths, viewModel, startedUpdaters);
        // OpenUrl is set only after construction because it adds to the list owned by the
        // TestLauncher instance.
        viewModel.OpenUrl = launcher.OpenedUrls.Add;
        await launcher.SettledAsync();
        return launcher;
    }

    /// <summary>Waits until no check or patch is under way.</summary>
    public async Task SettledAsync()
    {
        // EventuallyAsync polls for up to about ten seconds; if the button is still Checking or
        // Working by then, the assertion fails the test.
        Assert.True(await UpdaterTests.EventuallyAsync(() =>
            ViewModel.ButtonState is not (PlayButtonState.Checking or PlayButtonState.Working)));
    }

    /// <summary>Installs the channel's game through the main button.</summary>
    public async Task InstallAsync()
    {
        // Installing needs the Install button, so the channel's game must not be installed yet;
        // once the command completes the button must read Play.
        Assert.Equal(MainButtonKind.Install, ViewModel.MainButton);
        await ViewModel.MainActionCommand.ExecuteAsync(null);
        Assert.Equal(MainButtonKind.Play, ViewModel.MainButton);
    }

    public string GameFile(string relativePath) => Path.Combine(Paths.GameDirectory, relativePath);
}
