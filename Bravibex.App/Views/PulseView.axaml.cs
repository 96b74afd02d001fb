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
        // The session grid, the chip lists and the feed use the templates built in code.
        SessionGrid.ItemTemplate = SessionCardTemplate;
        foreach (var chips in new[] { SpendChipList, LeanChipList, HealthChipList })
        {
            chips.ItemsPanel = CreateChipPanelTemplate();
            chips.ItemTemplate = CreateChipTemplate(8);
        }
        FeedList.ItemTemplate = FeedLineTemplate;
    }
}
