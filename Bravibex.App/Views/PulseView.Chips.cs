using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace Bravibex.App.Views;

/// <summary>
/// Chip lists of the pulse view: each list wraps its chips, and each chip
/// shows a coloured dot beside a label.
/// </summary>
public partial class PulseView : UserControl
{
    private static readonly IValueConverter ResourceBrushConverter = Converters.ResourceLookupConverter.Instance;

    /// <summary>
    /// A WrapPanel moves chips onto a new line once a row runs out of width.
    /// </summary>
    private static FuncTemplate<Panel?> CreateChipPanelTemplate() =>
        new(() => new WrapPanel());

    /// <summary>
    /// Every item gets a fresh chip, and its data reaches the chip through bindings.
    /// </summary>
    private static FuncDataTemplate<object> CreateChipTemplate(double bottomMargin) =>
        new((_, _) => CreateChip(bottomMargin));

    private static Border CreateChip(double bottomMargin)
    {
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The converter turns the item's DotBrushKey resource key into the dot's brush.
        dot.Bind(Shape.FillProperty, new Binding("DotBrushKey") { Converter = ResourceBrushConverter });

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.VerticalAlignment = VerticalAlignment.Center;

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        row.Children.Add(dot);
        row.Children.Add(label);

        // The right margin of 8 spaces chips along a row, and bottomMargin spaces wrapped rows.
        var chip = new Border
        {
            Margin = new Thickness(0, 0, 8, bottomMargin),
            Child = row
        };
        chip.Classes.Add("chip");
        return chip;
    }
}
