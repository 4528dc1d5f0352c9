/*
 * Code-behind for the launcher's main window. It fills the view model's callback slots with window
 * actions such as folder picking, screenshots, hiding to the tray and quitting. It also runs two
 * dispatcher timers: one polls whether the game is running, and the other rotates the news banner.
 * Hiding puts the window behind a tray icon that is created on first use, and restoring shows the
 * window again. A user close is cancelled and routed to the view model unless Quit has set the
 * quitting flag first. AttachForPreview only stores the view model, so polling and banner rotation
 * start only through AttachViewModel.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RalmeRio.Models;
using RalmeRio.ViewModels;

namespace RalmeRio.Views;

public partial class MainWindow : Window
{
    private static readonly TimeSpan GameMonitorPollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan BannerInterval = TimeSpan.FromSeconds(6);

    private DispatcherTimer? gameMonitorTimer;
    private DispatcherTimer? bannerTimer;
    /// <summary>
    /// Set while a game-running refresh is awaited, so a tick that arrives before the previous
    /// refresh finishes is skipped instead of overlapping it.
    /// </summary>
    private bool gameMonitorPollInFlight;
    /// <summary>
    /// True only while the window is hidden because of a launch; it lets the game stopping bring
    /// the window back, unlike a plain hide to the tray.
    /// </summary>
    private bool minimizedForLaunch;
    /// <summary>
    /// Set by Quit so that OnClosing lets the following close through instead of cancelling it.
    /// </summary>
    private bool quitting;
    private TrayIcon? trayIcon;

    private MainViewModel? viewModel;

    public event EventHandler? QuitRequested;

    public MainWindow()
    {
        InitializeComponent();

        // Tunnel routing lets the window see Escape before the focused child control can consume
        // it.
        AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        // handledEventsToo makes clicks that a child already handled still count, so the open menu
        // closes on any click outside it.
        AddHandler(InputElement.PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Pauses banner rotation while the pointer is over the news card; before AttachViewModel
        // the timer is null and these handlers do nothing.
        NewsCard.PointerEntered += (_, _) => bannerTimer?.Stop();
        NewsCard.PointerExited += (_, _) => bannerTimer?.Start();
    }

    public void AttachViewModel(MainViewModel mainViewModel)
    {
        viewModel = mainViewModel;

        viewModel.RequestMinimizeAfterLaunch = OnRequestMinimizeAfterLaunch;
        viewModel.RequestPickInstallFolder = PickInstallFolderAsync;
        viewModel.RequestHideToTray = HideToTray;
        viewModel.RequestQuit = Quit;
        viewModel.RequestSaveScreenshot = SaveScreenshotAsync;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        StartMonitoringGame();
        StartBannerRotation();
    }

    private async Task<string?> PickInstallFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a folder for the Taskbar Fantasy game files",
            AllowMultiple = false,
        });

        // Returns null when the picker is cancelled (empty list), and also when the chosen folder
        // has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private Task SaveScreenshotAsync(string path)
    {
        // Size and DPI are both scaled by RenderScaling, so an 800x600 window at scaling 1.5
        // renders 1200x900 pixels at 144 DPI. The work is synchronous and returns an already
        // completed task.
        using var bitmap = new RenderTargetBitmap(PixelSize.FromSize(Bounds.Size, RenderScaling), new Vector(96, 96) * RenderScaling);
        bitmap.Render(this);
        bitmap.Save(path);
        return Task.CompletedTask;
    }

    public void AttachForPreview(MainViewModel mainViewModel)
    {
        viewModel = mainViewModel;
    }

    public void HideToTray()
    {
        EnsureTrayIcon();
        trayIcon!.IsVisible = true;
        Hide();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.OpenNewsItem) or nameof(MainViewModel.ArticleLanguage))
        {
            // A different article or language starts reading from the top.
            ArticleScroll.Offset = new Vector(0, 0);
        }

        // Restores only when the launch hid the window, not when the user sent it to the tray.
        if (e.PropertyName == nameof(MainViewModel.IsGameRunning)
            && viewModel is { IsGameRunning: false } && minimizedForLaunch)
        {
            RestoreFromBackground();
        }
    }

    private void OnBulletPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is TextBlock text && text.DataContext is NewsBullet bullet)
        {
            text.Cursor = IsOverLink(text, bullet, e.GetPosition(text))
                ? new Cursor(StandardCursorType.Hand)
                : Cursor.Default;
        }
    }

    private void OnBulletPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // InitialPressMouseButton checks the button of the original press, so only left clicks
        // open links.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (sender is not TextBlock text || text.DataContext is not NewsBullet bullet) return;
        if (!IsOverLink(text, bullet, e.GetPosition(text))) return;

        if (DataContext is MainViewModel vm)
        {
            vm.OpenBulletLinkCommand.Execute(bullet);
            e.Handled = true;
        }
    }

    private static bool IsOverLink(TextBlock text, NewsBullet bullet, Point point)
    {
        if (!bullet.HasLink)
        {
            return false;
        }

        // Every text position from LinkStart to the end of the bullet counts as the link, on
        // whichever line the label wraps to.
        return text.TextLayout.HitTestTextRange(bullet.LinkStart, bullet.LinkLabel!.Length)
            .Any(bounds => bounds.Contains(point));
    }

    private void OnRequestMinimizeAfterLaunch()
    {
        HideToTray();

        // The flag is set after hiding. If the game is already reported as not running, the window
        // is restored at once rather than staying in the tray.
        minimizedForLaunch = true;
        if (viewModel is { IsGameRunning: false })
        {
            RestoreFromBackground();
        }
    }

    private void EnsureTrayIcon()
    {
        if (trayIcon != null)
        {
            return;
        }

        var openItem = new NativeMenuItem("Open Taskbar Fantasy");
        openItem.Click += (_, _) => RestoreFromBackground();

        var quitItem = new NativeMenuItem("Quit");
        quitItem.Click += (_, _) => Quit();

        // Created hidden with the window's current Icon and Title; HideToTray makes it visible and
        // RestoreFromBackground hides it again.
        trayIcon = new TrayIcon
        {
            Icon = Icon,
            ToolTipText = Title,
            IsVisible = false,
            Menu = new NativeMenu
            {
                Items =
                {
                    openItem,
                    new NativeMenuItemSeparator(),
                    quitItem,
                },
            },
        };

        trayIcon.Clicked += (_, _) => RestoreFromBackground();
    }

    private void Quit()
    {
        quitting = true;
        QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    private void StartMonitoringGame()
    {
        gameMonitorTimer?.Stop();

        gameMonitorTimer = new DispatcherTimer { Interval = GameMonitorPollInterval };
        gameMonitorTimer.Tick += async (_, _) =>
        {
            if (gameMonitorPollInFlight || viewModel is null)
            {
                return;
            }

            gameMonitorPollInFlight = true;
            try
            {
                // The finally block clears the flag even when the refresh throws; otherwise every
                // later tick would be skipped.
                await viewModel.RefreshGameRunningAsync();
            }
            finally
            {
                gameMonitorPollInFlight = false;
            }
        };
        gameMonitorTimer.Start();
    }

    private void StartBannerRotation()
    {
        bannerTimer?.Stop();

        bannerTimer = new DispatcherTimer { Interval = BannerInterval };
        bannerTimer.Tick += (_, _) => viewModel?.AdvanceBanner();
        bannerTimer.Start();
    }

    private void RestoreFromBackground()
    {
        minimizedForLaunch = false;

        if (trayIcon != null)
        {
            trayIcon.IsVisible = false;
        }

        Show();
        // Setting Normal undoes a minimize that Show alone would keep, and Activate brings the
        // window to the front.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void OnDragAreaPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseClick(object? sender, RoutedEventArgs e) => RequestClose();

    private void RequestClose()
    {
        if (viewModel is null)
        {
            HideToTray();
            return;
        }

        // The returned task is not awaited here.
        viewModel.RequestCloseAsync();
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e) => viewModel?.ScrimClickedCommand.Execute(null);

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && viewModel?.HandleEscape() == true)
        {
            e.Handled = true;
        }
    }

    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Does nothing unless the menu is open. Clicks inside GameMenu or on MenuButton are left
        // alone so the button's own toggle still works.
        if (viewModel is not { IsMenuOpen: true } || e.Source is not Visual hit)
        {
            return;
        }

        if (!IsWithin(hit, GameMenu) && !IsWithin(hit, MenuButton))
        {
            viewModel.CloseMenu();
        }
    }

    /// <summary>
    /// True for the container itself or any visual descendant of it.
    /// </summary>
    private static bool IsWithin(Visual source, Visual container) =>
        source == container || source.GetVisualAncestors().Contains(container);

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // A user close (title bar or system close) is cancelled and sent through RequestClose;
        // programmatic closes and closes after Quit go through.
        if (!quitting && !e.IsProgrammatic && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            RequestClose();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops both timers and removes the tray icon when the window is really closed.
        gameMonitorTimer?.Stop();
        bannerTimer?.Stop();
        trayIcon?.Dispose();
        base.OnClosed(e);
    }
}
