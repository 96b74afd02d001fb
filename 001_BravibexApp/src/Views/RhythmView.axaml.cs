using Avalonia.Controls;
using Bravibex.App.ViewModels;

namespace Bravibex.App.Views;

public partial class RhythmView : UserControl
{
    public RhythmView()
    {
        // Loads the layout; named controls are unset until this runs.
        InitializeComponent();
    }
}
