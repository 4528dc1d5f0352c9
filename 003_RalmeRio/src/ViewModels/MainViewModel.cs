using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRio.Models;
using RalmeRio.Services;

namespace RalmeRio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    public const string ConnectionErrorMessage = "Could not reach the update server. Check your connection, then retry.";

    private static readonly TimeSpan LaunchGracePeriod = TimeSpan.FromSeconds(15);

    private readonly IPatcherService patcherService;
    private readonly IGameLauncher gameLauncher;
    private readonly IInstallPaths installPaths;
    private readonly IInstallManager installManager;
    private readonly ILauncherUpdateService launcherUpdateService;
    private readonly ILauncherSettingsStore settingsStore;
    private readonly IVersionStore versionStore;
    private readonly TimeProvider timeProvider;
    private readonly ChannelSelection channel;
    private readonly GameDataLocation? gameDataLocation;

    // Shown until an installed version has been read.
    private const string DefaultVersionLabel = "v0.1.0";

    [ObservableProperty] private string versionLabel = DefaultVersionLabel;
    [ObservableProperty] private bool isCloseConfirmOpen;
    [ObservableProperty] private bool dontAskAgainOnClose;
    [ObservableProperty] private string accountLabel = "Not signed in";
    [ObservableProperty] private string statusText = "Ready to play";
    [ObservableProperty] private double patchProgress;
    [ObservableProperty] private bool isPatching;
    [ObservableProperty] private PlayButtonState buttonState = PlayButtonState.Checking;
    [ObservableProperty] private bool hasError;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string? gameVersionShort;
    [ObservableProperty] private string? gameVersionAbout;
    [ObservableProperty] private string? launcherVersion;

    // Which server this install updates from, said plainly once there are
    // two of them.
    public string? ChannelBadge => LauncherEnvironment.BadgeFor(channel.Name);

    public bool HasChannelBadge => ChannelBadge is not null;

    /// <summary>
    /// Compared before and after each awaited check; a result is applied only while this value is
    /// unchanged across its await.
    /// </summary>
    private int channelEpoch;

    private bool isGameRunning;
    private DateTimeOffset? launchGraceUntil;
    private ErrorSource errorSource = ErrorSource.None;
    private CancellationTokenSource? patchCancellation;
    private bool pauseRequested;
    private long speedFloorBytes;
    private double resumeFloorPercent;
    private long resumeFloorBytes;
    private readonly Queue<(DateTimeOffset At, long Bytes)> speedSamples = new();
    private static readonly TimeSpan SpeedWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MinimumSpeedSpan = TimeSpan.FromSeconds(1);

    // The version behind the ready state: the server's while an update is
    // published, this account's while the channel has nothing new.
    private string? remoteVersion;
    private long? downloadBytes;
    private string? readyNote;

    // Whether the game is being watched right now. The process itself is the
    // only thing that changes this, so it can be taken at any time.
    public bool IsGameRunning => isGameRunning;

    public bool CanPlay => ButtonState is not (PlayButtonState.Checking or PlayButtonState.Working)
        && !HasError
        && !IsApplyingLauncherUpdate
        && !IsGameRunning;

    public bool CanUninstall => ButtonState is PlayButtonState.Ready or PlayButtonState.NeedsUpdate
        && !IsGameRunning;

    public bool CanRepair => ButtonState == PlayButtonState.Ready && !IsGameRunning && !IsPaused;

    public bool CanCheckForUpdates => ButtonState != PlayButtonState.Working && !IsApplyingLauncherUpdate;

    [ObservableProperty] private bool uninstallConfirmationArmed;
    [ObservableProperty] private bool launcherUpdateAvailable;
    [ObservableProperty] private bool isApplyingLauncherUpdate;

    // Takes over the whole window, like settings. The launcher is stopped for
    // the update, so leaving the game version and the news on screen would read
    // as if pressing Update & Restart were up to the player.
    public bool CanApplyLauncherUpdate => LauncherUpdateAvailable && !IsApplyingLauncherUpdate;

    public bool IsLauncherUpdatePromptOpen => LauncherUpdateAvailable;
    [ObservableProperty] private double launcherUpdateProgress;
    [ObservableProperty] private string? pendingLauncherUpdateVersionLabel;

    [ObservableProperty] private string? pendingLauncherVersion;

    public string LauncherUpdateHeading =>
        PendingLauncherVersion is { } version ? "Launcher " + version : "Launcher";

    public string LauncherUpdateButtonLabel => IsApplyingLauncherUpdate
        ? "Downloading · " + Math.Floor(LauncherUpdateProgress).ToString(CultureInfo.InvariantCulture) + "%"
        : "Update & Restart";

    [ObservableProperty] private string? launcherUpdateError;

    // Compact form for the version pill: "0.2.0(8)", or the bare semver when
    // there is no build number.
    private static string FormatVersion(string version, int? buildNumber) =>
        buildNumber is { } build ? $"{version}({build})" : version;

    public Action? RequestApplicationExit { get; set; }

    // Covers the small window between the client being launched and it showing
    // its own window, so the launcher does not sit on top of the game it started.
    public Action? RequestMinimizeAfterLaunch { get; set; }

    // Built here rather than taken at construction so the launcher can open before
    // the settings file has been read.
    public Func<SettingsViewModel>? CreateSettings { get; set; }

    public string? InstallFolder { get; set; }

    // Asks where the game's files live and gives back the folder that was picked,
    // without knowing anything about dialogs or windows.
    public Func<Task<string?>>? RequestPickInstallFolder { get; set; }

    public Action? RequestHideToTray { get; set; }
    public Action? RequestQuit { get; set; }

    public ObservableCollection<NewsItem> NewsItems { get; } =
    [
        BetaNotice.Item,
        new(
            "News",
            "Wiki",
            "Taskbar Fantasy Wiki",
            "2026-08-28",
            "Every stage, monster, card, weapon and job, cross-linked. Search it with /.",
            "avares://RalmeRio/Assets/News/banner_wiki.jpg",
            "https://game.example/wiki/",
            "Open the wiki",
            NewsKind.Link,
            null),
        new(
            "News",
            "Welcome",
            "Welcome to Taskbar Fantasy",
            "2026-08-20",
            "Your party is ready to set out from your taskbar. Come and say hello in our Discord: meet other adventurers, share your builds, get help, and hear about updates first.",
            null,
            LauncherLinks.Discord,
            "Join our Discord",
            NewsKind.Welcome),
    ];
    public IReadOnlyList<NewsTab> NewsTabs { get; } =
    [
        new("News"),
        new("Events"),
        new("Notices"),
    ];

    public ObservableCollection<NewsItem> VisibleNews { get; } = [];
    public ObservableCollection<BannerDot> BannerDots { get; } = [];

    private List<NewsItem> bannerItems = [];

    // The announcement the banner shows now.
    [ObservableProperty] private NewsItem? currentBanner;

    // The item being read, shown instead of the front page.
    [ObservableProperty] private NewsItem? openNewsItem;

    public bool IsNewsOpen => OpenNewsItem is not null;

    // Which of the two renderings of an article is being read: a launcher-wide
    // choice, remembered as soon as it changes.
    public NewsLanguage ArticleLanguage
    {
        get
        {
            // Changing the language re-raises every article-derived property at once, so the text,
            // meta line and toggle state cannot disagree.
            return field;
        }
        set
        {
            if (SetProperty(ref field, value))
                OnArticleTextChanged();
        }
    } = LanguageFor(CultureInfo.CurrentUICulture);

    // Thai when this machine already reads Thai, English for everything else.
    // Thai is the only second language the launcher has today; a locale that
    // reads neither gets English.
    public static NewsLanguage LanguageFor(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "th" ? NewsLanguage.Thai : NewsLanguage.English;

    public NewsArticleText? OpenNewsText => OpenNewsItem?.TextIn(ArticleLanguage);

    /// <summary>
    /// Empty when no article is open, so the meta line never shows a stale date.
    /// </summary>
    public string OpenNewsMeta => OpenNewsItem is { } newsItem ? OpenNewsText!.MetaFor(newsItem.Date) : string.Empty;

    public bool IsArticleThai => OpenNewsText?.IsThai ?? false;

    public bool IsArticleEnglish => !IsArticleThai;

    // A choice of round buttons rather than a two-state light switch whose
    // other position is the language you are leaving.
    [RelayCommand]
    private void ShowArticleInEnglish() => ArticleLanguage = NewsLanguage.English;

    [RelayCommand]
    private void ShowArticleInThai() => ArticleLanguage = NewsLanguage.Thai;

    private void OnArticleTextChanged()
    {
        OnPropertyChanged(nameof(OpenNewsText));
        OnPropertyChanged(nameof(OpenNewsMeta));
        OnPropertyChanged(nameof(IsArticleThai));
        OnPropertyChanged(nameof(IsArticleEnglish));
    }

    [ObservableProperty] private bool isMenuOpen;

    // Non-null while the settings panel is open.
    [ObservableProperty] private SettingsViewModel? settings;

    public bool IsSettingsOpen => Settings is not null;

    // One dim layer for every overlay, rather than one wired into each
    // overlay's visible state separately.
    public bool IsScrimVisible => IsNewsOpen || IsSettingsOpen || IsLauncherUpdatePromptOpen
        || IsLauncherUpdateNotAppliedOpen || IsCloseConfirmOpen;

    [ObservableProperty] private bool isLauncherUpdateNotAppliedOpen;

    [ObservableProperty] private string? launcherUpdateNotAppliedMessage;

    private bool launcherUpdateNotAppliedDismissed;

    [ObservableProperty] private bool isPaused;

    // True only while the current download can actually be stopped. Verification,
    // applying and a fresh install cannot, so the menu offers nothing there.
    [ObservableProperty] private bool canPause;
    [ObservableProperty] private long downloadedBytes;
    [ObservableProperty] private long totalDownloadBytes;
    [ObservableProperty] private double? downloadSpeed;

    public MainButtonKind MainButton
    {
        get
        {
            // The order of these checks is the priority. A running game wins unless a patch is in
            // progress; a paused download wins over an error; and only check and patch errors turn
            // the button into Retry.
            if (IsGameRunning && ButtonState != PlayButtonState.Working)
                return MainButtonKind.Playing;

            if (ButtonState == PlayButtonState.Working)
                return IsPatching ? MainButtonKind.Updating : MainButtonKind.Checking;

            if (IsPaused)
                return MainButtonKind.Paused;

            // Errors from other sources, such as a failed launch, uninstall or folder change,
            // leave the button as it was and show only in the detail line.
            if (HasError && errorSource is ErrorSource.Check or ErrorSource.Patch)
                return MainButtonKind.Retry;

            return ButtonState switch
            {
                PlayButtonState.Checking => MainButtonKind.Checking,
                PlayButtonState.NeedsDownload => MainButtonKind.Install,
                PlayButtonState.NeedsUpdate => MainButtonKind.Update,
                _ => MainButtonKind.Play,
            };
        }
    }

    private string ProgressPercentText =>
        Math.Floor(Math.Clamp(PatchProgress, 0, 100)).ToString(CultureInfo.InvariantCulture) + "%";

    public string PlayButtonLabel => MainButton switch
    {
        MainButtonKind.Checking => "Checking…",
        MainButtonKind.Install => "Install",
        MainButtonKind.Update => "Update",
        MainButtonKind.Updating => "Updating · " + ProgressPercentText,
        MainButtonKind.Paused => "Resume · " + ProgressPercentText,
        MainButtonKind.Playing => "Playing",
        MainButtonKind.Retry => "Retry",
        _ => "Play",
    };

    public MainButtonIcon MainButtonIcon => MainButton switch
    {
        MainButtonKind.Install or MainButtonKind.Update => MainButtonIcon.Download,
        MainButtonKind.Updating => MainButtonIcon.Pause,
        MainButtonKind.Checking => MainButtonIcon.Dots,
        MainButtonKind.Retry => MainButtonIcon.Retry,
        _ => MainButtonIcon.Play,
    };

    // The states that show the progress ring.
    public bool IsMainButtonBusy => MainButton is MainButtonKind.Updating or MainButtonKind.Paused;

    public bool IsMainButtonOff => MainButton is MainButtonKind.Checking or MainButtonKind.Playing;

    /// <summary>
    /// Updating is clickable only while a pause can actually be taken; Checking and Playing are
    /// never clickable. Nothing is clickable while the launcher itself is updating.
    /// </summary>
    public bool IsMainButtonEnabled => !IsApplyingLauncherUpdate && MainButton switch
    {
        MainButtonKind.Install or MainButtonKind.Update or MainButtonKind.Paused
            or MainButtonKind.Play or MainButtonKind.Retry => true,
        MainButtonKind.Updating => CanPause,
        _ => false,
    };

    public string? MainButtonToolTip =>
        MainButton == MainButtonKind.Updating && CanPause ? "Pause" : null;

    /// <summary>
    /// The ring takes a fraction, so 40 becomes 0.4, clamped to 0–1.
    /// </summary>
    public double RingProgress => Math.Clamp(PatchProgress / 100, 0, 1);

    public bool IsDetailError => HasError && !IsGameRunning && ButtonState != PlayButtonState.Working;

    // The line under the main button: the error when there is one, otherwise
    // what the current state needs the player to know.
    public string DetailText
    {
        get
        {
            if (IsDetailError)
                return ErrorMessage;

            switch (MainButton)
            {
                case MainButtonKind.Playing:
                    return "Your party is on the taskbar";
                case MainButtonKind.Checking:
                    return "Checking for updates";
                case MainButtonKind.Updating:
                    return DownloadProgressText() ?? StatusText;
                case MainButtonKind.Paused:
                    return TotalDownloadBytes <= 0
                        ? "Paused"
                        : "Paused · " + ByteFormat.Progress(DownloadedBytes, TotalDownloadBytes);
                case MainButtonKind.Install:
                    return downloadBytes is { } installSize ? "Needs " + ByteFormat.Size(installSize) : string.Empty;
                case MainButtonKind.Update:
                {
                    string ready = remoteVersion is not null ? "Version " + remoteVersion + " is ready" : "An update is ready";
                    return downloadBytes is { } updateSize && updateSize > 0
                        ? ready + " · " + ByteFormat.Size(updateSize)
                        : ready;
                }
                default:
                    return readyNote ?? GameVersionShort ?? "Ready to play";
            }
        }
    }

    private string? DownloadProgressText()
    {
        // Returns null when the total is unknown or the download cannot be paused, and the caller
        // then falls back to the patcher's own status text.
        if (TotalDownloadBytes <= 0 || !CanPause)
            return null;

        string text = ByteFormat.Progress(DownloadedBytes, TotalDownloadBytes);
        if (DownloadSpeed is { } speed && speed > 0)
        {
            // Bytes left divided by the current rate. For example, 100 MB total, 40 MB done and 2
            // MB/s gives 30 s. The difference is clamped at zero in case the done count runs past
            // the total.
            double secondsLeft = Math.Max(0, TotalDownloadBytes - DownloadedBytes) / speed;
            text = text + " · " + ByteFormat.Speed(speed) + " · " + ByteFormat.TimeLeft(secondsLeft);
        }

        return text;
    }

    public bool HasNoNews => VisibleNews.Count == 0;

    // The main button does one thing per state: pause a running download,
    // resume a paused one, retry what failed, or install, update and play.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task MainActionAsync()
    {
        // The command can run in any state, so the enabled rule is checked here as well as in the
        // view.
        if (!IsMainButtonEnabled)
            return;

        switch (MainButton)
        {
            case MainButtonKind.Updating:
                Pause();
                return;
            case MainButtonKind.Paused:
                await ApplyUpdateAsync();
                return;
            case MainButtonKind.Retry:
                // A failed check is retried as a check; a failed patch is retried by patching
                // again.
                if (errorSource == ErrorSource.Check)
                {
                    await RetryConnectionAsync();
                    return;
                }

                ClearError();
                await ApplyUpdateAsync();
                return;
            case MainButtonKind.Install:
            case MainButtonKind.Update:
            case MainButtonKind.Play:
                ClearError();
                await DownloadOrPlayAsync();
                break;
        }
    }

    [RelayCommand]
    private async Task DownloadOrPlayAsync()
    {
        switch (ButtonState)
        {
            case PlayButtonState.Ready:
                await PlayAfterRecheckAsync();
                break;
            case PlayButtonState.NeedsDownload:
                await DownloadAsync();
                break;
            case PlayButtonState.NeedsUpdate:
                await ApplyUpdateAsync();
                break;
        }
    }

    public void Pause()
    {
        if (!CanPause || patchCancellation is null)
            return;

        // Set before the cancel so the cancellation that follows is treated as a pause. Any other
        // cancellation falls through to the general catch and shows as a patch error.
        pauseRequested = true;
        CanPause = false;
        // The patcher's await ends with OperationCanceledException, and ApplyUpdateAsync's catch
        // filter turns that into the paused state.
        patchCancellation.Cancel();
    }

    private async Task StartupRefreshAsync()
    {
        await RefreshGameRunningAsync();
        await RefreshButtonStateAsync();
    }

    // Play checks once more first, so a game that went out of date since the
    // last check is updated rather than launched.
    private async Task PlayAfterRecheckAsync()
    {
        if (RejectBecauseGameIsRunning())
            return;

        // Working first, so the button is disabled while the recheck is in flight and a second
        // click cannot launch twice.
        ButtonState = PlayButtonState.Working;
        StatusText = "Checking for updates...";
        await RefreshButtonStateAsync();
        if (ButtonState == PlayButtonState.Ready)
            LaunchGame();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        if (IsLauncherUpdatePromptOpen || CreateSettings is null)
            return;

        CloseOverlays();
        SettingsViewModel settingsViewModel = CreateSettings();
        settingsViewModel.RequestClose = CloseSettings;
        Settings = settingsViewModel;
    }

    [RelayCommand]
    private void CloseSettings() => Settings = null;

    [RelayCommand]
    private void ToggleMenu()
    {
        // The new state is worked out before CloseMenu, because CloseMenu clears IsMenuOpen. The
        // menu never opens while the launcher update prompt is up.
        bool open = !IsMenuOpen;
        CloseMenu();
        IsMenuOpen = open && !IsLauncherUpdatePromptOpen;
    }

    public void CloseMenu()
    {
        IsMenuOpen = false;
        UninstallConfirmationArmed = false;
    }

    [RelayCommand]
    private void OpenNews(NewsItem? item)
    {
        if (item is null || IsLauncherUpdatePromptOpen)
            return;

        CloseOverlays();
        OpenNewsItem = item;
    }

    [RelayCommand]
    private void CloseNews() => OpenNewsItem = null;

    // A tab shows the first three items of its own category, in feed order.
    [RelayCommand]
    private void SelectNewsTab(NewsTab? tab)
    {
        if (tab is null)
            return;

        foreach (NewsTab each in NewsTabs)
            each.IsSelected = ReferenceEquals(each, tab);

        VisibleNews.Clear();
        // At most three items, and a tab with none in its category shows the empty state.
        foreach (NewsItem item in NewsItems.Where(news => news.Category == tab.Name).Take(3))
            VisibleNews.Add(item);

        OnPropertyChanged(nameof(HasNoNews));
    }

    // The banner steps through the announcements only; the other entries of
    // the feed stay off it, and so do their dots.
    private void RebuildBanner()
    {
        // Rebuilt as a whole each time, so the dots and the banner items always match one for one.
        bannerItems = NewsItems.Where(item => item.Category == "News").ToList();
        BannerDots.Clear();
        for (int i = 0; i < bannerItems.Count; i++)
            BannerDots.Add(new BannerDot(i));

        if (bannerItems.Count > 0)
            ShowBannerAt(0);
    }

    [RelayCommand]
    private void ShowBanner(BannerDot? dot)
    {
        if (dot is not null)
            ShowBannerAt(dot.Index);
    }

    private void ShowBannerAt(int index)
    {
        // Indexes out of range are ignored, so a dot left over from an older list cannot select a
        // missing item.
        if (index < 0 || index >= bannerItems.Count)
            return;

        CurrentBanner = bannerItems[index];
        foreach (BannerDot dot in BannerDots)
            dot.IsCurrent = dot.Index == index;
    }

    // One step along the announcements, wrapping at the last one.
    public void AdvanceBanner()
    {
        // With one item or none there is nothing to step to.
        if (bannerItems.Count <= 1)
            return;

        if (CurrentBanner is not { } current)
            return;

        // Wraps around: with three items, index 2 steps to 0. An item no longer in the list gives
        // an index of -1, which steps to 0.
        ShowBannerAt((bannerItems.IndexOf(current) + 1) % bannerItems.Count);
    }

    // Escape closes whichever overlay is open, so one Escape never reveals
    // a different layer underneath. True when there was something to close.
    public bool HandleEscape()
    {
        // The launcher update prompt cannot be dismissed. Escape reports nothing closed, so the
        // key is left to whatever else handles it.
        if (IsLauncherUpdatePromptOpen)
            return false;

        if (IsLauncherUpdateNotAppliedOpen)
        {
            DismissLauncherUpdateNotApplied();
            return true;
        }

        // Read before CloseOverlays clears these values.
        bool closed = IsNewsOpen || IsSettingsOpen || IsMenuOpen || IsCloseConfirmOpen;
        CloseOverlays();
        return closed;
    }

    // An overlay is a layer over the launcher, not a destination, so a click on
    // the dim backdrop closes it the same way Escape does.
    [RelayCommand]
    private void ScrimClicked()
    {
        if (IsLauncherUpdateNotAppliedOpen)
        {
            DismissLauncherUpdateNotApplied();
        }
        else if (!IsLauncherUpdatePromptOpen)
        {
            CloseOverlays();
        }
    }

    // Non-blocking: the player keeps the launcher to uninstall, switch channels
    // or ask for help. The next check reopens this only if the update still fails.
    [RelayCommand]
    private void DismissLauncherUpdateNotApplied()
    {
        // Remembered so that a later check in this session does not reopen the notice on its own.
        // A manual check or a retry clears it again.
        launcherUpdateNotAppliedDismissed = true;
        IsLauncherUpdateNotAppliedOpen = false;
    }

    [RelayCommand]
    private async Task RetryLauncherUpdateAsync()
    {
        // Forgetting the failed attempt lets the next one start clean instead of
        // reporting the same stale result again.
        launcherUpdateService.ForgetFailedAttempt();
        launcherUpdateNotAppliedDismissed = false;
        IsLauncherUpdateNotAppliedOpen = false;
        await RefreshLauncherUpdateStateAsync();
    }

    private void CloseOverlays()
    {
        CloseMenu();
        OpenNewsItem = null;
        Settings = null;
        IsCloseConfirmOpen = false;
    }

    // Reads the saved choice rather than holding it as launcher state: Settings
    // is where "Always" is switched off, and a second copy here would be one
    // that had to be kept in step with it.
    public async Task RequestCloseAsync()
    {
        // A second close request while the dialog is already up is ignored rather than stacked.
        if (IsCloseConfirmOpen)
            return;

        string? saved = null;
        try
        {
            // An unreadable or malformed settings file leaves the saved choice null, which falls
            // through to asking.
            saved = (await settingsStore.ReadAsync()).CloseAction;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }

        // Anything but a known choice asks, so a hand-edited settings file can
        // never turn the titlebar's × into something nobody agreed to.
        switch (saved)
        {
            case CloseActions.Tray:
                RequestHideToTray?.Invoke();
                return;
            case CloseActions.Exit:
                RequestQuit?.Invoke();
                return;
        }

        CloseOverlays();
        DontAskAgainOnClose = false;
        IsCloseConfirmOpen = true;
    }

    [RelayCommand]
    private async Task CloseToTrayAsync()
    {
        await RememberCloseActionAsync(CloseActions.Tray);
        IsCloseConfirmOpen = false;
        RequestHideToTray?.Invoke();
    }

    [RelayCommand]
    private async Task ExitLauncherAsync()
    {
        await RememberCloseActionAsync(CloseActions.Exit);
        IsCloseConfirmOpen = false;
        RequestQuit?.Invoke();
    }

    [RelayCommand]
    private void CancelClose() => IsCloseConfirmOpen = false;

    private async Task RememberCloseActionAsync(string action)
    {
        // Without "don't ask again" the choice applies once and nothing is written.
        if (!DontAskAgainOnClose)
            return;

        try
        {
            LauncherSettings current = await settingsStore.ReadAsync();
            // Read, then written back with only this field changed, so the other saved settings
            // are kept.
            await settingsStore.WriteAsync(current with { CloseAction = action });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The choice still applies for this once; it just will not stick.
        }
    }

    [RelayCommand]
    private static void OpenDiscord() => LauncherLinks.Open(LauncherLinks.Discord);

    [RelayCommand]
    private static void OpenWebsite() => LauncherLinks.Open("https://game.example/");

    [RelayCommand]
    private static void OpenWiki() => LauncherLinks.Open("https://game.example/wiki/");

    // Shown while the game is not installed yet, so its files can be put in
    // another folder before the download starts.
    public bool ShowChangeFolderLink =>
        gameDataLocation is not null && MainButton == MainButtonKind.Install;

    // The wiki is offered once there is a game to play and nothing is wrong.
    public bool ShowWikiLink => !IsDetailError
        && MainButton is MainButtonKind.Update or MainButtonKind.Play;

    // One link slot in the detail line: the folder change while installing,
    // the wiki otherwise.
    public bool ShowDetailLink => ShowWikiLink || ShowChangeFolderLink;

    public string DetailLinkLabel => ShowChangeFolderLink ? "Change install folder" : "Wiki";

    public bool ShowDetailSeparator => ShowDetailLink && !string.IsNullOrEmpty(DetailText);

    public string? GameFilesFolder => gameDataLocation?.Root;

    [RelayCommand]
    private async Task DetailLinkAsync()
    {
        if (ShowChangeFolderLink)
            await ChangeInstallFolderAsync();
        else
            OpenWiki();
    }

    // Asks for the folder and, when one is chosen, makes it the one the launcher
    // installs to from now on.
    public async Task ChangeInstallFolderAsync()
    {
        // Offered only while installing, so this re-checks the same rule a caller might skip.
        if (!ShowChangeFolderLink || RequestPickInstallFolder is null || gameDataLocation is null)
            return;

        string? chosen = await RequestPickInstallFolder();
        if (chosen is null)
            return;

        await UseInstallFolderAsync(chosen);
    }

    // Returns whether the folder was taken on, so an entry where a path was
    // typed can keep it when it was not.
    public async Task<bool> UseInstallFolderAsync(string folder)
    {
        // The folder can change only before anything is installed, and not while a download is
        // paused. Files already fetched sit in the current folder.
        if (gameDataLocation is null || ButtonState != PlayButtonState.NeedsDownload || IsPaused)
            return false;

        // The writability probe touches the disk, so it runs off the UI thread. A non-null result
        // is the message shown to the player.
        string? problem = await Task.Run(() => GameDataLocation.CheckWritable(folder));
        if (problem is not null)
        {
            SetError(ErrorSource.Other, problem);
            return false;
        }

        string previous = gameDataLocation.Root;
        try
        {
            LauncherSettings current = await settingsStore.ReadAsync();
            gameDataLocation.Set(folder);

            // Stored only when it actually differs, so settings written before
            // this existed, and any player who only has the default folder, are
            // read back as nothing here rather than as a copy of the same path.
            await settingsStore.WriteAsync(current with
            {
                GameDataDirectory = gameDataLocation.IsCustom ? gameDataLocation.Root : null,
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Not taken, so the folder in use stays the one that is saved.
            gameDataLocation.Set(previous);
            SetError(ErrorSource.Other, "Could not save the install folder: " + exception.Message);
            return false;
        }

        ClearError();
        OnPropertyChanged(nameof(GameFilesFolder));

        // Shown before the awaited check, so the button reacts at once to the new folder.
        BeginRecheck();

        await RefreshButtonStateAsync();
        return true;
    }

    // The instant feedback for a recheck.
    private void BeginRecheck()
    {
        ButtonState = PlayButtonState.Checking;
        StatusText = "Checking for updates...";
    }

    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        CloseMenu();
        ClearError();
        ButtonState = PlayButtonState.Checking;
        StatusText = "Checking for updates...";
        launcherUpdateNotAppliedDismissed = false;
        // Not awaited: the launcher's own check runs alongside the game check, and the button
        // waits only for the game.
        _ = RefreshLauncherUpdateStateAsync();
        await RefreshButtonStateAsync();
    }

    [RelayCommand]
    private void OpenInstallFolder()
    {
        CloseMenu();
        // A custom folder is opened when one is set; otherwise the install folder is opened.
        // Nothing happens if that folder does not exist.
        string? folder = gameDataLocation is { IsCustom: true } ? gameDataLocation.Root : InstallFolder;
        if (folder is null || !Directory.Exists(folder))
            return;

        try
        {
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No file manager registered; nothing useful to report from here.
        }
    }

    // Saves a picture of the launcher window. The window renders it, the way it shows the folder
    // dialog for RequestPickInstallFolder.
    public Func<string, Task>? RequestSaveScreenshot { get; set; }

    // F12: a PNG in the player's Pictures folder, named by the time it was taken.
    [RelayCommand]
    private async Task CaptureScreenshotAsync()
    {
        if (RequestSaveScreenshot is null)
            return;

        string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify);
        string path = Path.Combine(folder, "Taskbar Fantasy " + timeProvider.GetLocalNow().ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + ".png");
        try
        {
            Directory.CreateDirectory(folder);
            await RequestSaveScreenshot(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetError(ErrorSource.Other, "Could not save the screenshot: " + exception.Message);
        }
    }

    // Moves the launcher to another update channel, from Settings. Null means it switched; a string
    // is the reason it did not, shown there.
    public async Task<string?> SwitchChannelAsync(string name)
    {
        // The game and a download, running or paused, belong to the current channel's folder.
        if (isGameRunning || gameLauncher.IsRunning)
            return "Close the game before switching channels.";

        if (ButtonState == PlayButtonState.Working || IsPatching || IsPaused)
            return "Finish or cancel the download before switching channels.";

        try
        {
            LauncherSettings current = await settingsStore.ReadAsync();
            await settingsStore.WriteAsync(current with { UpdateChannel = name });
            channel.Select(name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "Could not switch the channel: " + exception.Message;
        }

        // Every check still in flight belongs to the old channel and is now dropped.
        channelEpoch++;
        VersionLabel = DefaultVersionLabel;
        GameVersionShort = null;
        GameVersionAbout = null;
        remoteVersion = null;
        downloadBytes = null;
        readyNote = null;
        PatchProgress = 0;
        ResetDownloadStats();
        ClearError();
        OnPropertyChanged(nameof(ChannelBadge));
        OnPropertyChanged(nameof(HasChannelBadge));

        BeginRecheck();
        _ = RefreshGameVersionLabelAsync();
        _ = RefreshButtonStateAsync();
        return null;
    }

    [RelayCommand]
    private async Task RetryConnectionAsync()
    {
        ClearError();
        ButtonState = PlayButtonState.Checking;
        await RefreshButtonStateAsync();
    }

    [RelayCommand]
    private async Task ApplyLauncherUpdateAsync()
    {
        if (IsApplyingLauncherUpdate)
            return;

        IsApplyingLauncherUpdate = true;
        LauncherUpdateError = null;
        LauncherUpdateProgress = 0;

        var progress = new Progress<PatchProgressReport>(report => LauncherUpdateProgress = report.PercentComplete);
        try
        {
            // The application exits only after this returns without throwing; a failure leaves the
            // launcher running and shows the error in the prompt and in the detail line.
            await launcherUpdateService.BeginUpdateAsync(progress);
        }
        catch (Exception exception)
        {
            IsApplyingLauncherUpdate = false;
            LauncherUpdateError = "The update could not be downloaded. " + exception.Message;
            SetError(ErrorSource.Other, exception.Message);
            return;
        }

        RequestApplicationExit?.Invoke();
    }

    private async Task RefreshGameVersionLabelAsync()
    {
        int epoch = channelEpoch;
        GameManifest? installed = await versionStore.ReadInstalledManifestAsync();
        // The label is left unchanged when no manifest is found, or when the channel changed while
        // it was being read.
        if (installed is not null && epoch == channelEpoch)
        {
            VersionLabel = "v" + FormatVersion(installed.Version, installed.BuildNumber);
            GameVersionShort = "v" + installed.Version;
            GameVersionAbout = FormatAboutVersion(installed.Version, installed.BuildNumber);
        }
    }

    private async Task RefreshLauncherVersionAsync()
    {
        try
        {
            if (await launcherUpdateService.GetInstalledVersionAsync() is { } installed)
                LauncherVersion = FormatAboutVersion(installed.Version, installed.BuildNumber);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // The version file being briefly held or locked is not worth a crash.
        }
    }

    // Asks whether a newer launcher is published, and opens the update prompt
    // or the not-applied notice accordingly.
    private async Task RefreshLauncherUpdateStateAsync()
    {
        int epoch = channelEpoch;
        LauncherUpdateCheckOutcome result = await launcherUpdateService.CheckForUpdateAsync();

        // The channel can change while this check is in flight.
        if (epoch != channelEpoch)
            return;

        bool available = result.Result == LauncherUpdateCheckResult.UpdateAvailable;
        PendingLauncherUpdateVersionLabel = available && result.Version is not null
            ? FormatVersion(result.Version, result.BuildNumber)
            : null;
        PendingLauncherVersion = available ? result.Version : null;

        // Overlays are closed only when the update first becomes available, not on every check
        // that repeats it.
        if (available && !LauncherUpdateAvailable)
            CloseOverlays();

        LauncherUpdateAvailable = available;

        // The message is refreshed on every such result even while the notice stays dismissed, so
        // reopening it shows the latest detail.
        if (result.Result == LauncherUpdateCheckResult.UpdateNotApplied)
        {
            LauncherUpdateNotAppliedMessage = result.Detail;
            if (!launcherUpdateNotAppliedDismissed)
            {
                CloseOverlays();
                IsLauncherUpdateNotAppliedOpen = true;
            }
        }
        else
        {
            // Any other result closes the notice, since the failure it reported is no longer
            // current.
            IsLauncherUpdateNotAppliedOpen = false;
        }
    }

    // About-dialog shape: "0.2.0 (56)", or the bare semver when there is no
    // build number.
    private static string FormatAboutVersion(string version, int? buildNumber) =>
        buildNumber is { } build ? $"{version} ({build})" : version;

    [RelayCommand(CanExecute = nameof(CanRepair))]
    private Task RepairAsync()
    {
        CloseMenu();
        return ApplyUpdateAsync();
    }

    // Two clicks: the first arms the confirmation, the second uninstalls.
    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private void Uninstall()
    {
        // The confirmation is disarmed whenever the menu closes or the button state changes, so a
        // stale first click never counts toward a later uninstall.
        if (!UninstallConfirmationArmed)
        {
            UninstallConfirmationArmed = true;
            return;
        }

        UninstallConfirmationArmed = false;
        IsMenuOpen = false;

        InstallOperationResult result = installManager.TryUninstall();
        if (!result.Success)
        {
            SetError(ErrorSource.Other, result.ErrorMessage);
            return;
        }

        ResetToNotInstalledState();
    }

    // For an uninstall done from the settings panel.
    public void NotifyUninstalledExternally()
    {
        ResetToNotInstalledState();
    }

    private void ResetToNotInstalledState()
    {
        // Returns to the same state a fresh check reports for a missing install. Stats, version
        // labels and any error are cleared, so nothing from the removed game lingers.
        ButtonState = PlayButtonState.NeedsDownload;
        StatusText = "Not installed";
        PatchProgress = 0;
        IsPaused = false;
        ResetDownloadStats();
        VersionLabel = DefaultVersionLabel;
        GameVersionShort = null;
        GameVersionAbout = null;
        downloadBytes = null;
        ClearError();
        OnPropertyChanged(nameof(CanUninstall));
        UninstallCommand.NotifyCanExecuteChanged();
        NotifyButtonChanged();
    }

    private void LaunchGame()
    {
        if (RejectBecauseGameIsRunning())
            return;

        if (!gameLauncher.TryLaunch(out string? error))
        {
            SetError(ErrorSource.Other, error ?? "Could not launch the game.");
            return;
        }

        // Opens the grace window: for 15 s after launch, polls that do not yet see the process do
        // not end the Playing state.
        launchGraceUntil = timeProvider.GetUtcNow() + LaunchGracePeriod;
        SetRunningFlag(true);
        StatusText = "Playing";

        RequestMinimizeAfterLaunch?.Invoke();
    }

    private bool RejectBecauseGameIsRunning()
    {
        // Both the launcher's own flag and a live process lookup count. This catches a game
        // started outside the launcher as well as one launched here that the process lookup does
        // not see yet.
        bool detected = gameLauncher.IsRunning;
        if (!isGameRunning && !detected)
            return false;

        if (detected)
            SetGameRunning(true);

        StatusText = "Game is already running";
        return true;
    }

    // Polled, so no thread is parked waiting on the game process.
    public async Task RefreshGameRunningAsync()
    {
        bool running;
        try
        {
            // The process lookup runs off the UI thread. If it throws, the poll is skipped and the
            // running state is left as it was.
            running = await Task.Run(() => gameLauncher.IsRunning);
        }
        catch (Exception)
        {
            return;
        }

        SetGameRunning(running);
    }

    // Single place the running state flows through, so the menu (Repair and
    // Uninstall greyed out rather than left wrong the instant the game is
    // detected) and both status lines cannot drift apart.
    public void SetGameRunning(bool running)
    {
        if (running)
        {
            // Once the process is actually seen, the grace window has done its job and is cleared,
            // so a later exit is reported on the next poll.
            launchGraceUntil = null;
            if (!isGameRunning)
            {
                SetRunningFlag(true);
                if (ButtonState != PlayButtonState.Working)
                    StatusText = "Playing";
            }

            return;
        }

        // A game that is not running yet is still starting up: the client spends a
        // while past its launch spinner before its window appears. The grace window
        // covers that, and the next poll after it elapses reports the process gone.
        if (!isGameRunning || launchGraceUntil is { } until && timeProvider.GetUtcNow() < until)
            return;

        NotifyGameExited();
    }

    /// <summary>
    /// Every dependent flag and command is re-raised together, so Repair, Uninstall and the main
    /// button change state in the same instant as the running flag.
    /// </summary>
    private void SetRunningFlag(bool running)
    {
        if (isGameRunning == running)
            return;

        isGameRunning = running;
        OnPropertyChanged(nameof(IsGameRunning));
        OnPropertyChanged(nameof(CanUninstall));
        OnPropertyChanged(nameof(CanRepair));
        UninstallCommand.NotifyCanExecuteChanged();
        RepairCommand.NotifyCanExecuteChanged();
        NotifyButtonChanged();
    }

    public void NotifyGameExited()
    {
        launchGraceUntil = null;
        SetRunningFlag(false);

        // Checks the files again now that the client no longer holds them open; a download under
        // way keeps its state, and the check its end makes.
        if (ButtonState != PlayButtonState.Working)
            _ = RefreshButtonStateAsync();
    }

    private Task DownloadAsync() => ApplyUpdateAsync();

    private async Task ApplyUpdateAsync()
    {
        if (isGameRunning)
        {
            StatusText = "Close the game to update";
            return;
        }

        // Guards against a second run starting while one is in flight. The main command allows
        // concurrent executions, so this is the only thing that stops two patch runs at once.
        if (ButtonState == PlayButtonState.Working)
            return;

        // Taken before the state is set to Working, so a pause can restore the state this run
        // started from.
        PlayButtonState stateBefore = ButtonState;
        // A run that starts while paused is a resume. Its progress and byte counts are kept as
        // floors, so the bar does not jump back to zero.
        bool resumed = IsPaused;

        // Progress and bytes are kept when there is something to resume, so the
        // bar does not jump back to zero.
        resumeFloorPercent = resumed ? PatchProgress : 0;
        resumeFloorBytes = resumed ? DownloadedBytes : 0;
        if (!resumed)
        {
            PatchProgress = 0;
            DownloadedBytes = 0;
            TotalDownloadBytes = 0;
        }
        // Cleared only after the floors have been taken from the paused values.
        IsPaused = false;

        pauseRequested = false;
        CanPause = false;
        speedSamples.Clear();
        DownloadSpeed = null;

        // Measured from here on, so bytes that are already on disk do not dilute
        // the rate the network is delivering.
        speedFloorBytes = resumeFloorBytes;

        using var cancellation = new CancellationTokenSource();
        try
        {
            patchCancellation = cancellation;
            ButtonState = PlayButtonState.Working;
            IsPatching = true;
            ClearError();
            var progress = new Progress<PatchProgressReport>(OnPatchProgress);
            await patcherService.EnsureUpToDateAsync(ApiBaseUrl, PlatformSegment, LauncherPlatformSegment, progress, cancellation.Token);

            // Ready is set before the version label is re-read, so the button enables even if
            // reading the manifest takes a moment.
            ButtonState = PlayButtonState.Ready;
            PatchProgress = 100;
            readyNote = null;
            ResetDownloadStats();
            await RefreshGameVersionLabelAsync();
        }
        catch (OperationCanceledException) when (pauseRequested)
        {
            IsPaused = true;
            StatusText = "Paused";

            // A paused repair resumes as an update; anything else resumes from
            // the state it was started in.
            ButtonState = stateBefore == PlayButtonState.Ready
                ? PlayButtonState.NeedsUpdate
                : stateBefore;
        }
        catch (Exception exception)
        {
            // A failed patch drops the partial stats and offers the update again, with the button
            // showing Retry.
            SetError(ErrorSource.Patch, exception.Message);
            ResetDownloadStats();
            ButtonState = PlayButtonState.NeedsUpdate;
        }
        finally
        {
            patchCancellation = null;
            pauseRequested = false;
            CanPause = false;
            IsPatching = false;
            ReapplyPlayingStatusIfGameRunning();
            NotifyButtonChanged();
        }
    }

    private void OnPatchProgress(PatchProgressReport report)
    {
        StatusText = report.StatusText;

        switch (report.Phase)
        {
            case PatchPhase.Downloading:
                // Pausing is offered only during the download phase, and only while no pause is
                // already pending and a token exists to cancel.
                CanPause = !pauseRequested && patchCancellation is not null;
                // The floors keep a resumed download from showing less than it had before the
                // pause. For example, if it paused at 40% and the patcher restarts reporting 5%,
                // the bar stays at 40%.
                PatchProgress = Math.Max(resumeFloorPercent, report.PercentComplete);
                if (report.BytesTotal > 0)
                {
                    TotalDownloadBytes = report.BytesTotal;
                    DownloadedBytes = Math.Max(resumeFloorBytes, report.BytesDone);
                    SampleSpeed(report.BytesDone);
                }

                break;
            case PatchPhase.Verifying:
            case PatchPhase.Applying:
                CanPause = false;
                break;
            case PatchPhase.UpToDate:
                CanPause = false;
                PatchProgress = 100;
                break;
        }

        NotifyButtonChanged();
    }

    private void SampleSpeed(long bytesDone)
    {
        // Byte counts below the floor are bytes the resumed run is re-counting. Sampling them
        // would give a negative or diluted rate, so they are skipped.
        if (bytesDone < speedFloorBytes)
            return;

        DateTimeOffset now = timeProvider.GetUtcNow();
        speedSamples.Enqueue((now, bytesDone));

        // Keeps at least two samples, dropping those older than the window.
        while (speedSamples.Count > 2 && now - speedSamples.Peek().At > SpeedWindow)
            speedSamples.Dequeue();

        (DateTimeOffset at, long bytes) oldest = speedSamples.Peek();
        TimeSpan span = now - oldest.at;
        // No rate is shown until the samples span at least one second. For example, 6,000,000
        // bytes over 3 s gives 2,000,000 B/s, while the same bytes over 0.4 s shows nothing yet.
        DownloadSpeed = span < MinimumSpeedSpan
            ? null
            : (bytesDone - oldest.bytes) / span.TotalSeconds;
    }

    private void ResetDownloadStats()
    {
        speedSamples.Clear();
        DownloadSpeed = null;
        DownloadedBytes = 0;
        TotalDownloadBytes = 0;
        resumeFloorBytes = 0;
        resumeFloorPercent = 0;
        speedFloorBytes = 0;
    }

    private async Task RefreshButtonStateAsync()
    {
        int epoch = channelEpoch;
        // Every check that awaits something first notes the channel epoch. If the epoch has moved
        // by the time the answer arrives, the answer belongs to a channel the launcher has left,
        // so it is dropped rather than shown.
        UpdateCheckDetails check = await patcherService.CheckForUpdateWithDetailsAsync(ApiBaseUrl, PlatformSegment, LauncherPlatformSegment);
        if (epoch != channelEpoch)
            return;

        // Cleared each time, so a stale offline or empty-channel note never survives a successful
        // check.
        remoteVersion = check.RemoteVersion;
        downloadBytes = check.DownloadBytes;
        readyNote = null;

        switch (check.Result)
        {
            case UpdateCheckResult.NotInstalled:
                ButtonState = PlayButtonState.NeedsDownload;
                StatusText = "Not installed";
                break;
            case UpdateCheckResult.UpdateAvailable:
                ButtonState = PlayButtonState.NeedsUpdate;
                StatusText = "Update available";
                break;
            case UpdateCheckResult.UpToDate:
                ButtonState = PlayButtonState.Ready;
                StatusText = "Ready to play";
                break;
            case UpdateCheckResult.CheckFailed:
                // A failed check with the game already on disk still offers Play, labelled as
                // offline, rather than an error.
                if (gameLauncher.IsInstalled)
                {
                    // The server cannot be reached, but what is already on disk
                    // still plays.
                    ButtonState = PlayButtonState.Ready;
                    StatusText = "Could not reach the update server — playing installed version";
                    readyNote = "Offline · playing the installed version";
                }
                else
                {
                    // Only a state still waiting or in flight is replaced; one
                    // already decided stays.
                    if (ButtonState is PlayButtonState.Checking or PlayButtonState.Working)
                        ButtonState = PlayButtonState.NeedsDownload;

                    SetError(ErrorSource.Check, ConnectionErrorMessage);
                }

                break;
            case UpdateCheckResult.ChannelUnavailable:
                if (gameLauncher.IsInstalled)
                {
                    // Not an outage and not a fault: this channel simply has nothing
                    // published yet. The installed game still plays.
                    ButtonState = PlayButtonState.Ready;
                    StatusText = "Nothing published on this channel — playing installed version";
                    readyNote = "Nothing new on this channel · playing the installed version";
                }
                else
                {
                    // No build and no install is nothing to offer and nothing to play.
                    ButtonState = PlayButtonState.NeedsDownload;
                    StatusText = "Not installed";
                    SetError(ErrorSource.Check, ChannelUnavailableException.MessageFor(channel.Name));
                }

                break;
        }

        // A running game keeps its own status line.
        ReapplyPlayingStatusIfGameRunning();
        NotifyButtonChanged();
    }

    private void ReapplyPlayingStatusIfGameRunning()
    {
        if (isGameRunning)
            StatusText = "Playing";
    }

    private void SetError(ErrorSource source, string message)
    {
        errorSource = source;
        ErrorMessage = message;
        HasError = true;
        NotifyButtonChanged();
    }

    private void ClearError()
    {
        errorSource = ErrorSource.None;
        HasError = false;
        ErrorMessage = string.Empty;
    }

    private void NotifyButtonChanged()
    {
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(MainButton));
        OnPropertyChanged(nameof(PlayButtonLabel));
        OnPropertyChanged(nameof(MainButtonIcon));
        OnPropertyChanged(nameof(IsMainButtonBusy));
        OnPropertyChanged(nameof(IsMainButtonOff));
        OnPropertyChanged(nameof(IsMainButtonEnabled));
        OnPropertyChanged(nameof(MainButtonToolTip));
        OnPropertyChanged(nameof(RingProgress));
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(IsDetailError));
        OnPropertyChanged(nameof(ShowWikiLink));
        OnPropertyChanged(nameof(ShowChangeFolderLink));
        OnPropertyChanged(nameof(ShowDetailLink));
        OnPropertyChanged(nameof(DetailLinkLabel));
        OnPropertyChanged(nameof(ShowDetailSeparator));
        OnPropertyChanged(nameof(CanCheckForUpdates));
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsCloseConfirmOpenChanged(bool value) => OnPropertyChanged(nameof(IsScrimVisible));

    partial void OnStatusTextChanged(string value) => OnPropertyChanged(nameof(DetailText));

    partial void OnPatchProgressChanged(double value)
    {
        OnPropertyChanged(nameof(PlayButtonLabel));
        OnPropertyChanged(nameof(RingProgress));
    }

    partial void OnIsPatchingChanged(bool value) => NotifyButtonChanged();

    partial void OnButtonStateChanged(PlayButtonState value)
    {
        OnPropertyChanged(nameof(CanUninstall));
        OnPropertyChanged(nameof(CanRepair));
        UninstallCommand.NotifyCanExecuteChanged();
        RepairCommand.NotifyCanExecuteChanged();
        // Any change of state disarms a pending uninstall confirmation.
        UninstallConfirmationArmed = false;
        NotifyButtonChanged();
    }

    partial void OnHasErrorChanged(bool value) => NotifyButtonChanged();

    partial void OnErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(ShowDetailSeparator));
    }

    partial void OnGameVersionShortChanged(string? value) => OnPropertyChanged(nameof(DetailText));

    partial void OnLauncherUpdateAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(CanApplyLauncherUpdate));
        OnPropertyChanged(nameof(IsLauncherUpdatePromptOpen));
        OnPropertyChanged(nameof(IsScrimVisible));
    }

    partial void OnIsApplyingLauncherUpdateChanged(bool value)
    {
        OnPropertyChanged(nameof(LauncherUpdateButtonLabel));
        OnPropertyChanged(nameof(CanApplyLauncherUpdate));
        NotifyButtonChanged();
    }

    partial void OnLauncherUpdateProgressChanged(double value) => OnPropertyChanged(nameof(LauncherUpdateButtonLabel));

    partial void OnPendingLauncherVersionChanged(string? value) => OnPropertyChanged(nameof(LauncherUpdateHeading));

    partial void OnIsLauncherUpdateNotAppliedOpenChanged(bool value) => OnPropertyChanged(nameof(IsScrimVisible));

    partial void OnIsPausedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRepair));
        RepairCommand.NotifyCanExecuteChanged();
        NotifyButtonChanged();
    }

    partial void OnCanPauseChanged(bool value) => NotifyButtonChanged();

    partial void OnDownloadedBytesChanged(long value) => OnPropertyChanged(nameof(DetailText));

    partial void OnDownloadSpeedChanged(double? value) => OnPropertyChanged(nameof(DetailText));

    partial void OnOpenNewsItemChanged(NewsItem? value)
    {
        OnPropertyChanged(nameof(IsNewsOpen));
        OnPropertyChanged(nameof(OpenNewsLinkUrl));
        OnPropertyChanged(nameof(IsScrimVisible));

        OnArticleTextChanged();
    }

    // An article links out only when it carries a URL; every other item falls
    // back to the website when it has none of its own.
    public string? OpenNewsLinkUrl => OpenNewsItem is { } item
        ? item.Kind == NewsKind.Article ? item.Url : item.Url ?? "https://game.example/"
        : null;

    [RelayCommand]
    private void OpenNewsLink()
    {
        if (OpenNewsLinkUrl is { } url)
            OpenLink(url);
    }

    [RelayCommand]
    private void OpenBulletLink(NewsBullet? bullet)
    {
        if (bullet is { HasLink: true, LinkUrl: { } url })
            OpenLink(url);
    }

    /// <summary>
    /// Links are rewritten for the current channel before they are opened.
    /// </summary>
    private void OpenLink(string url) => OpenUrl(LauncherLinks.ForEnvironment(url, channel.Name));

    // Replaceable, so a caller can decide how a link is opened.
    public Action<string> OpenUrl { get; set; } = LauncherLinks.Open;

    partial void OnIsMenuOpenChanged(bool value)
    {
        if (!value)
            UninstallConfirmationArmed = false;
    }

    partial void OnSettingsChanged(SettingsViewModel? value)
    {
        OnPropertyChanged(nameof(IsSettingsOpen));
        OnPropertyChanged(nameof(IsScrimVisible));
    }

    public MainViewModel(
        IPatcherService patcherService,
        IGameLauncher gameLauncher,
        IInstallPaths installPaths,
        IInstallManager installManager,
        ILauncherUpdateService launcherUpdateService,
        ILauncherSettingsStore settingsStore,
        IVersionStore versionStore,
        TimeProvider? timeProvider = null,
        ChannelSelection? channel = null,
        GameDataLocation? gameDataLocation = null)
    {
        this.patcherService = patcherService;
        this.gameLauncher = gameLauncher;
        this.installPaths = installPaths;
        this.installManager = installManager;
        this.launcherUpdateService = launcherUpdateService;
        this.settingsStore = settingsStore;
        this.versionStore = versionStore;
        // Injectable so the launch grace window and the speed sampling can be driven by a fixed
        // clock.
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // Without a channel, a selection with no name is used; the API base URL and the link
        // rewriting are both derived from its name.
        this.channel = channel ?? new ChannelSelection(null, null, null);
        this.gameDataLocation = gameDataLocation;

        StatusText = "Checking for updates...";
        // News is filled before the banner is built, and both before any check starts. The checks
        // are fire-and-forget, so the window opens without waiting on the network.
        SelectNewsTab(NewsTabs[0]);
        RebuildBanner();
        _ = StartupRefreshAsync();
        _ = RefreshGameVersionLabelAsync();
        _ = RefreshLauncherVersionAsync();
        _ = RefreshLauncherUpdateStateAsync();
    }

    // Used when no runtime services are supplied (design-time, tests).
    public MainViewModel() : this(
        new NullPatcherService(),
        new NullGameLauncher(),
        new InstallPaths(Path.GetTempPath()),
        new NullInstallManager(),
        new NullLauncherUpdateService(),
        new NullLauncherSettingsStore(),
        new NullVersionStore())
    {
    }

    private string ApiBaseUrl => BackendConfig.ApiBaseUrlFor(channel.Name);

    private static string PlatformSegment =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos" : "windows";

    private static string LauncherPlatformSegment => LauncherPlatform.LauncherManifestSegment;

    private sealed class NullPatcherService : IPatcherService
    {
        public Task<UpdateCheckResult> CheckForUpdateAsync(string apiBaseUrl, string platform, string launcherPlatform, CancellationToken cancellationToken = default) =>
            Task.FromResult(UpdateCheckResult.UpToDate);

        public Task EnsureUpToDateAsync(
            string apiBaseUrl,
            string platform,
            string launcherPlatform,
            IProgress<PatchProgressReport>? progress = null,
            CancellationToken cancellationToken = default)
        {
            progress?.Report(new PatchProgressReport(PatchPhase.UpToDate, 100, "Ready to play", 0, 0));
            return Task.CompletedTask;
        }
    }

    private sealed class NullGameLauncher : IGameLauncher
    {
        public bool IsInstalled => true;

        public bool IsRunning => false;

        public bool TryLaunch(out string? errorMessage)
        {
            errorMessage = null;
            return true;
        }
    }

    private sealed class NullInstallManager : IInstallManager
    {
        public InstallOperationResult TryUninstall() => InstallOperationResult.Ok();
    }

    private sealed class NullLauncherUpdateService : ILauncherUpdateService
    {
        public Task<(string Version, int? BuildNumber)?> GetInstalledVersionAsync(
            CancellationToken cancellationToken = default) => Task.FromResult<(string Version, int? BuildNumber)?>(null);

        public Task<LauncherUpdateCheckOutcome> CheckForUpdateAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(LauncherUpdateCheckOutcome.UpToDate);

        public Task BeginUpdateAsync(
            IProgress<PatchProgressReport>? progress = null,
            CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class NullLauncherSettingsStore : ILauncherSettingsStore
    {
        public Task<LauncherSettings> ReadAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(LauncherSettings.Default);

        public Task WriteAsync(LauncherSettings settings, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }

    private sealed class NullVersionStore : IVersionStore
    {
        public Task<GameManifest?> ReadInstalledManifestAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<GameManifest?>(null);

        public Task WriteInstalledManifestAsync(GameManifest manifest, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }
}
