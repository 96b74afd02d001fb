using CommunityToolkit.Mvvm.ComponentModel;

namespace Bravibex.App.ViewModels;

/// <summary>The base of every view model: change notification for the bindings.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
