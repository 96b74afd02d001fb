namespace Bravibex.App.Views;

using Avalonia.Controls;

public partial class PulseView : UserControl
{
    /// <summary>
    /// Layout comes from the paired PulseView.axaml, not from code.
    /// </summary>
    public PulseView()
    {
        // Must run first; named controls stay null until the markup loads.
        InitializeComponent();
    }
}
