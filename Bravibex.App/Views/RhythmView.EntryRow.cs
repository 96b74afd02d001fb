/*
 * Builds the row for ranked list items in code: a round badge with the rank, a name that trims
 * with an ellipsis, and a count at the right edge, each bound to a property of the row's item.
 * Both templates build the same row, and badge colors come from resource keys on the item,
 * resolved through ResourceLookupConverter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Input;
using Bravibex.App.Converters;

namespace Bravibex.App.Views;

public partial class RhythmView : UserControl
{
    /// <summary>
    /// The true argument lets the template reuse a built row for another item instead of building a
    /// new one.
    /// </summary>
    private static readonly IDataTemplate EntryRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildEntryRow(), true);

    private static readonly IDataTemplate LegendRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildEntryRow(), true);

    /// <summary>
    /// Items bound to these rows must expose BadgeBrushKey, Rank, BadgeTextBrushKey, Name
    /// and Count.
    /// </summary>
    private static Control BuildEntryRow()
    {
        // Column 0 is 22 wide, enough for the 18-pixel badge plus a small gap; the name takes the
        // leftover width and the count sizes to its text.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,*,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };

        // A corner radius of half the 18-pixel size makes the badge a circle.
        var badge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 0);
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBrushKey") { Converter = ResourceLookupConverter.Instance });

        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Rank"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeTextBrushKey") { Converter = ResourceLookupConverter.Instance });
        badge.Child = badgeText;
        row.Children.Add(badge);

        var title = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 8, 0)
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The brush is read once when the row is built, not bound. If there is no application or
        // no "TextBrush" resource, the default foreground stays.
        if (Application.Current is { } app && app.TryFindResource("TextBrush", out var textBrush))
        {
            title.Foreground = textBrush as IBrush;
        }
        row.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("Count"));
        detail.Classes.Add("faint");
        detail.Classes.Add("mono");
        row.Children.Add(detail);

        return row;
    }
}
