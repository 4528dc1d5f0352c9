/*
 * A named tab whose IsSelected flag raises change notifications through the generated property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRio.ViewModels;

public partial class NewsTab(string name) : ObservableObject
{
    public string Name { get; } = name;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
