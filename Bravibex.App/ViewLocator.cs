/*
 * Finds the view for any PageViewModelBase by its type name.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Bravibex.App.ViewModels;

namespace Bravibex.App;

/// <summary>Shows each page view model in its view: <c>XViewModel</c> in <c>XView</c>.</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        // Every "ViewModel" in the full name is replaced, so
        // Bravibex.App.ViewModels.CostsViewModel becomes Bravibex.App.Views.CostsView.
        var name = param!.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // If the name resolves to no type, a text block naming it is shown instead.
        return Type.GetType(name) is { } type
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "No view for " + name };
    }

    public bool Match(object? data) => data is PageViewModelBase;
}
