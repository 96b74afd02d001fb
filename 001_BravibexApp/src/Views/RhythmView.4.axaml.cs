using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bravibex.App.Views;

/// <summary>
/// Layout and bindings live in RhythmView.axaml; this class adds no behaviour.
/// </summary>
public class RhythmView : UserControl
{
}
