using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RalmeRio.ViewModels;

namespace RalmeRio.Views;

public partial class MainWindow : Window
{
    // Horizontal panel holding the news dots.
    public static readonly FuncTemplate<Panel?> NewsDotsPanelTemplate =
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 });

    // Horizontal panel holding the news tabs.
    public static readonly FuncTemplate<Panel?> NewsTabsPanelTemplate =
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22 });

    public static readonly FuncDataTemplate<object> NewsDotTemplate =
        new((_, _) => CreateNewsDot());

    public static readonly FuncDataTemplate<object> NewsTabTemplate =
        new((_, _) => CreateNewsTab());

    public static readonly FuncDataTemplate<object> NewsRowTemplate =
        new((_, _) => CreateNewsRow());

    private bool minimizeRestoreHooked;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // The window opens sized to its content (SizeToContent in the XAML); from here the width
        // stays at the content width and the height is locked to the content height.
        SizeToContent = SizeToContent.Manual;
        // Pinning to the measured bounds keeps the content-fitted size once SizeToContent is
        // Manual.
        Width = Bounds.Width;
        CanResize = false;
        Height = Bounds.Height;
        // Opened again each time the window comes back from the tray, so the handler is added once.
        if (minimizeRestoreHooked)
            return;
        minimizeRestoreHooked = true;
        PropertyChanged += (_, args) =>
        {
            // Only the restore from Minimized triggers re-pinning, to the restored bounds;
            // minimizing or maximizing does nothing here.
            if (args.Property == Window.WindowStateProperty && WindowState == WindowState.Normal
                && args.GetOldValue<WindowState>() == WindowState.Minimized)
                PinSizeAfterRestore();
        };
    }

    private void PinSizeAfterRestore()
    {
        SizeToContent = SizeToContent.Manual;
        // Width is applied later at background priority, after Height and CanResize below have
        // already been set.
        Dispatcher.UIThread.Post(() => Width = Bounds.Width, DispatcherPriority.Background);
        Height = Bounds.Height;
        CanResize = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // With any other DataContext, F12 is left unhandled and keeps routing.
        if (e.Key == Key.F12 && DataContext is MainViewModel vm)
        {
            vm.CaptureScreenshotCommand.Execute(null);
            e.Handled = true;
        }
    }

    // Binds to a command of the view model that owns the surrounding items control.
    private static Binding ViewModelCommand(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };

    private static Control CreateNewsDot()
    {
        var button = new Button();
        button.Classes.Add("dot");
        button.BindClass("current", new Binding("IsCurrent"), null);
        button.Bind(Button.CommandProperty, ViewModelCommand("ShowBannerCommand"));
        // An empty binding passes the item itself as the command parameter, so the view model
        // receives the clicked dot rather than an index.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The dot has no text content, so screen readers get this name instead.
        AutomationProperties.SetName(button, "Show news");
        return button;
    }

    private static Control CreateNewsTab()
    {
        var button = new Button();
        button.Classes.Add("ntab");
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, ViewModelCommand("SelectNewsTabCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());

        var text = new TextBlock { LineHeight = 19.5 };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        button.Content = text;
        return button;
    }

    private static Control CreateNewsRow()
    {
        var button = new Button();
        button.Classes.Add("nrow");
        button.Bind(Button.CommandProperty, ViewModelCommand("OpenNewsCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The title column takes the remaining width and the date only what it needs, so long
        // titles are ellipsized instead of pushing the date out.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16
        };

        var title = new TextBlock
        {
            LineHeight = 18,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // A resource observable keeps the brush in step when the resource changes, which a
        // one-time lookup would not.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("BrushText"));
        grid.Children.Add(title);

        var date = new TextBlock
        {
            FontSize = 11,
            LineHeight = 18
        };
        Grid.SetColumn(date, 1);
        date.Bind(TextBlock.TextProperty, new Binding("Date"));
        date.Bind(TextBlock.ForegroundProperty, date.GetResourceObservable("BrushText2"));
        grid.Children.Add(date);

        button.Content = grid;
        return button;
    }
}
