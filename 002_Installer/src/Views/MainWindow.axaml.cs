/*
 * Window code-behind that gives the view model its folder-picker and close delegates, closes
 * popups on Escape or a scrim click, and handles dragging, minimizing and closing the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Installer.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Installer.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Delegates are reassigned on each DataContext change; a context that is not an
        // InstallerViewModel leaves the previous model's delegates set.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is InstallerViewModel viewModel)
            {
                viewModel.PickFolder = PickFolderAsync;
                viewModel.RequestClose = Close;
            }
        };

        // Tunnel routing lets the window see Escape before a focused child control can handle it.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is InstallerViewModel vm)
                {
                    vm.ClosePopups();
                }
            }
        }, RoutingStrategies.Tunnel);
    }

    private async Task<string?> PickFolderAsync()
    {
        TopLevel? topLevel = GetTopLevel(this);
        if (topLevel is null)
        {
            return null;
        }

        var options = new FolderPickerOpenOptions
        {
            Title = "Choose a folder to install Taskbar Fantasy",
            AllowMultiple = false,
        };
        IReadOnlyList<IStorageFolder> result = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
        // Null when the picker is cancelled or the chosen folder has no local file-system path.
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    private void OnBackgroundPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is InstallerViewModel vm)
        {
            vm.ClosePopups();
        }
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
