using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Bravibex.App.ViewModels;

namespace Bravibex.App.Views;

/// <summary>
/// The History shell: hosts the selected history data/stats screen once one is built. Today every
/// entry is a placeholder body, so this renders the title with a "not built yet" note.
/// </summary>
public partial class HistoryView : UserControl
{
    /// <summary>
    /// Only loads the XAML; the title comes from the HistoryViewModel binding.
    /// </summary>
    public HistoryView()
    {
        InitializeComponent();
    }
}
