using Avalonia.Controls;

namespace RalmeRio.Views;

/// <summary>
/// The view of <see cref="ViewModels.SettingsViewModel"/>; App.axaml's view locator builds it for
/// the main window's settings overlay.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
