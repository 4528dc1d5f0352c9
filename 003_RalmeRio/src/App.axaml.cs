/*
 * Builds the desktop launcher's object graph when Avalonia finishes starting. It first finds the
 * install folder, then blocks to load the channel selection and stored settings, because several
 * singletons capture those values when they are registered. It then registers services in a
 * dependency injection container, wrapping the patcher and game launcher in analytics decorators,
 * and builds the container. Finally it creates the main view model and window and connects the
 * exit, quit and settings callbacks between them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using RalmeRio.Services;
using RalmeRio.Services.Analytics;
using RalmeRio.ViewModels;
using RalmeRio.Views;

namespace RalmeRio;

public class App : Application
{
    /// <summary>
    /// Kept for the application's lifetime; the CreateSettings lambda resolves services from it
    /// each time it runs.
    /// </summary>
    private ServiceProvider? serviceProvider;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Under any lifetime other than the classic desktop one, all setup is skipped and only the
    /// base call runs.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The application ends only through the explicit shutdown calls below.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // On macOS the install folder lies next to the app bundle;
            // elsewhere it is the application's own directory.
            var appDirectory = OperatingSystem.IsMacOS()
                ? Path.GetDirectoryName(MacLauncherUpdateService.ResolveDefaultBundlePath())!
                : AppContext.BaseDirectory;

            var gameDataRoot = Path.Combine(appDirectory, "GameData");
            var settingsStore = new LauncherSettingsStore(appDirectory);

            // Task.Run followed by GetResult blocks the UI thread until loading ends, while the
            // async work continues on the thread pool rather than waiting for the blocked UI
            // thread.
            var channel = Task.Run(() => ChannelSelection.LoadAsync(
                    gameDataRoot,
                    settingsStore,
                    LauncherEnvironment.OverrideValue(),
                    LauncherEnvironment.BakedValue(),
                    GameProcessGuard.IsGameRunning,
                    CancellationToken.None))
                .GetAwaiter().GetResult();

            // The game folder stored in the settings, if any.
            var storedSettings = Task.Run(() => settingsStore.ReadAsync(CancellationToken.None)).GetAwaiter().GetResult();
            var gameDataLocation = new GameDataLocation(gameDataRoot, storedSettings.GameDataDirectory);

            var services = new ServiceCollection();
            // One HttpClient instance is shared by the manifest clients, analytics and update
            // services.
            services.AddSingleton<HttpClient>();
            // The same channel instance is read by the InstallPaths factory, the manifest client's
            // name lambda and the settings view model, so changes to it are seen by all of them.
            services.AddSingleton(channel);
            services.AddSingleton(gameDataLocation);
            // The locations inside the game directory for the selected channel.
            services.AddSingleton<IInstallPaths>(_ => new InstallPaths(gameDataLocation, channel));
            // The channel name is read on each request, so a channel switch
            // takes effect without rebuilding the client.
            services.AddSingleton<IManifestClient>(sp => new ManifestClient(
                sp.GetRequiredService<HttpClient>(),
                () => channel.Name));
            services.AddSingleton<IVersionStore, VersionStore>();
            // ActivatorUtilities builds the inner PatcherService from the container's
            // registrations, and the decorator receives it along with the version store and
            // analytics.
            services.AddSingleton<IPatcherService>(sp => new AnalyticsPatcherService(
                ActivatorUtilities.CreateInstance<PatcherService>(sp),
                sp.GetRequiredService<IVersionStore>(),
                sp.GetRequiredService<IAnalytics>()));
            services.AddSingleton<IGameLauncher>(sp => new AnalyticsGameLauncher(
                ActivatorUtilities.CreateInstance<GameLauncher>(sp),
                sp.GetRequiredService<IAnalytics>()));
            services.AddSingleton<IInstallManager, InstallManager>();
            services.AddSingleton<ILauncherSettingsStore>(settingsStore);
            // Windows gets the real startup registration; all other platforms get the unsupported
            // implementation.
            services.AddSingleton<IStartupRegistrationService>(
                _ => OperatingSystem.IsWindows()
                    ? new StartupRegistrationService()
                    : new UnsupportedStartupRegistrationService());
            // Computed once from the override and baked values; the launcher manifest, analytics
            // and update base URL all use this same environment.
            var ownEnvironment = LauncherEnvironment.Own(LauncherEnvironment.OverrideValue(), LauncherEnvironment.BakedValue());
            services.AddSingleton<ILauncherManifestClient>(sp => new LauncherManifestClient(
                sp.GetRequiredService<HttpClient>(),
                () => ownEnvironment));
            // Registering this before ILauncherVersionStore works because factories run only when
            // a service is first resolved.
            services.AddSingleton<IAnalytics>(sp => AnalyticsClient.CreateForLauncher(
                sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<ILauncherVersionStore>(), ownEnvironment));
            services.AddSingleton<ILauncherVersionStore>(_ => OperatingSystem.IsMacOS()
                // On macOS the record lives under Application Support and the
                // installed manifest inside the app bundle.
                ? new LauncherVersionStore(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Library", "Application Support", "RalmeRio"),
                    Path.Combine(
                        MacLauncherUpdateService.ResolveDefaultBundlePath(),
                        "Contents", "Resources", LauncherVersionStore.FileName))
                : new LauncherVersionStore());
            // Both platform variants take the same dependencies and the same base URL function.
            services.AddSingleton<ILauncherUpdateService>(sp => OperatingSystem.IsMacOS()
                ? new MacLauncherUpdateService(
                    sp.GetRequiredService<HttpClient>(),
                    sp.GetRequiredService<ILauncherManifestClient>(),
                    sp.GetRequiredService<ILauncherVersionStore>(),
                    () => BackendConfig.ApiBaseUrlFor(ownEnvironment))
                : new LauncherUpdateService(
                    sp.GetRequiredService<HttpClient>(),
                    sp.GetRequiredService<ILauncherManifestClient>(),
                    sp.GetRequiredService<ILauncherVersionStore>(),
                    () => BackendConfig.ApiBaseUrlFor(ownEnvironment)));
            // Registered as transient, but it is resolved only once below, so the application uses
            // a single instance.
            services.AddTransient<MainViewModel>();

            serviceProvider = services.BuildServiceProvider();

            // Resolving the view model is the point where its singleton dependencies are first
            // constructed.
            var mainViewModel = serviceProvider.GetRequiredService<MainViewModel>();
            var analytics = serviceProvider.GetRequiredService<IAnalytics>();

            // An exit for a self-update skips the analytics flush.
            var exitForUpdate = false;
            // The flag is set before Shutdown so the Exit handler, which runs during shutdown,
            // already sees it.
            mainViewModel.RequestApplicationExit = () =>
            {
                exitForUpdate = true;
                desktop.Shutdown();
            };

            // The flush waits at most two seconds and only runs when the resolved analytics is the
            // concrete AnalyticsClient.
            desktop.Exit += (_, _) =>
            {
                if (!exitForUpdate && analytics is AnalyticsClient client)
                    client.FlushOnExit(TimeSpan.FromSeconds(2));
            };

            mainViewModel.InstallFolder = appDirectory;

            var mainWindow = new MainWindow { DataContext = mainViewModel };
            mainWindow.AttachViewModel(mainViewModel);
            // A quit request hides the window and shuts the application down.
            mainWindow.QuitRequested += (_, _) =>
            {
                mainWindow.Hide();
                desktop.Shutdown();
            };

            // Read once here and passed to every settings view model.
            var isDeveloperBuild = channel.IsDeveloperBuild;

            // Each call creates a new settings view model, and GameVersionAbout and
            // LauncherVersion are read when it is called, not when the lambda is assigned.
            mainViewModel.CreateSettings = () => new SettingsViewModel(
                serviceProvider.GetRequiredService<ILauncherSettingsStore>(),
                serviceProvider.GetRequiredService<IStartupRegistrationService>(),
                channel,
                isDeveloperBuild,
                mainViewModel.GameVersionAbout,
                mainViewModel.LauncherVersion)
            {
                RequestChannelSwitch = mainViewModel.SwitchChannelAsync
            };
            // The desktop lifetime shows the window assigned here once startup completes.
            desktop.MainWindow = mainWindow;
        }

        // Runs on every lifetime, including when the desktop setup above was skipped.
        base.OnFrameworkInitializationCompleted();
    }
}
