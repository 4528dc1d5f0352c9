/*
 * Common base for the view models, adding nothing beyond ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRio.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
