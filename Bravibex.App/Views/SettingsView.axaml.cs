/*
 * User control whose only code loads its content from the paired Avalonia markup.
 */
using Avalonia.Controls;

namespace Bravibex.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
