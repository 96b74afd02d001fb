using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bravibex.App.Views;

public partial class RhythmView : UserControl
{
    public RhythmView()
    {
        // Loads the paired XAML layout; nothing shows until this runs.
        InitializeComponent();
    }
}
