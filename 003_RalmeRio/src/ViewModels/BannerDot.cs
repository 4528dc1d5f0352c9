/*
 * One indicator dot with a fixed index and an IsCurrent flag that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRio.ViewModels;

public partial class BannerDot(int index) : ObservableObject
{
    public int Index { get; } = index;

    [ObservableProperty]
    public partial bool IsCurrent { get; set; }
}
