using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RalmeRio.Models;
using RalmeRio.ViewModels;

namespace RalmeRio.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private bool _bulletClickArmed;
    private Point _bulletPressPoint;
    private const double BulletClickTolerance = 5.0;

    private void OnBulletPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_bulletClickArmed) return;
        var p = e.GetPosition(this);
        // Moving more than 5 units from the press point on either axis disarms the click, so a
        // drag that strays 6 units sideways never opens the link.
        if (Math.Abs(p.X - _bulletPressPoint.X) > BulletClickTolerance ||
            Math.Abs(p.Y - _bulletPressPoint.Y) > BulletClickTolerance)
        {
            _bulletClickArmed = false;
        }
    }

    private void OnBulletPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_bulletClickArmed) return;
        // Disarm before opening so one press opens the link at most once.
        _bulletClickArmed = false;
        if (DataContext is MainWindowViewModel vm)
            vm.OpenRelatedLink(vm.NewsRelatedLink);
    }
}
