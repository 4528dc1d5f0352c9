/*
 * Data template that matches any ViewModelBase object and turns it into a view by type name. If no
 * view type is found, it shows a text block naming the type it looked for.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using RalmeRio.ViewModels;

namespace RalmeRio;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    /// <summary>
    /// Maps a view model to its view by name, for example RalmeRio.ViewModels.MainViewModel to
    /// RalmeRio.Views.MainView.
    /// </summary>
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // Replace changes every occurrence of "ViewModel" in the full name, not only the suffix.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Without an assembly qualifier, Type.GetType searches only the calling assembly and the
        // core library.
        var type = Type.GetType(name);

        if (type != null)
        {
            // The view type must have a public parameterless constructor.
            return (Control)Activator.CreateInstance(type)!;
        }
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
