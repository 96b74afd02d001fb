namespace Bravibex.App.Views;

using Avalonia.Controls;

public partial class PulseView : UserControl
{
    /// <summary>
    /// Public parameterless constructor lets XAML and data templates instantiate this view.
    /// </summary>
    public PulseView() { }
}
