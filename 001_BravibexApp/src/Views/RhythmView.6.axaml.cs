using Avalonia;
using Avalonia.Controls;

namespace Bravibex.App.Views
{
    /// <summary>
    /// Represents the user interface view responsible for displaying the rhythm.
    /// </summary>
    /// <remarks>The RhythmView class is a user control that shows the rhythm title and summary, a progress bar
    /// with a target marker, a state label and a status tag.</remarks>
    public partial class RhythmView: UserControl
    {
        /// <summary>
        /// Initializes a new instance of the RhythmView class.
        /// </summary>
        /// <remarks>This constructor sets up the visual components of the RhythmView.</remarks>
        public RhythmView()
        {
             // Loads the markup from RhythmView.axaml; without this call the view stays empty and
             // none of its bindings are created.
             InitializeComponent();
            
        }
    }
}
